/*
 * Uploads the device application as a transfer process shown in a modal window, and on success
 * keeps the parameter values and safety data that the transfer read. Context must be set before
 * Upload is called.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.Transfers;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Gui.DataTransfer;
using Lanrovel.Model.Device;
using static Lanrovel.Engineering.SystemManager;

namespace Lanrovel.AddIn.Device8400.FunctionExtensions
{
    /// <summary>Uploads the device application of an 8400 drive with a <see cref="DeviceApplicationUploadTransfer"/>, its progress in a transfer window.</summary>
    public class DeviceApplicationUpload : IDeviceApplicationUpload
    {
        public IDevice Context { get; set; }

        public IEnumerable<IParameterValue> ParameterValues { get; private set; }

        public ISafetyData SafetyData { get; private set; }

        public bool Upload(IWin32Window owner)
        {
            IDataTransferManager dataTransferManager = GetService<IDataTransferManager>();
            ITransferProcess transferProcess = dataTransferManager.CreateTransferProcess();
            var transfer = new DeviceApplicationUploadTransfer(this.Context);
            // The transfer is added to the process before the window is initialized with that
            // process.
            dataTransferManager.Add(transferProcess, transfer);
            using (var transferForm = new GenericTransferForm { Text = Strings.ReadDataFromDevice, AutoClose = true })
            {
                transferForm.Initialize(transferProcess);
                // Blocks until the window is closed.
                transferForm.ShowDialog(owner);
            }

            // On failure both result properties keep whatever they held before, which is null if
            // no upload has succeeded yet.
            if (!transferProcess.Successful)
            {
                return false;
            }

            this.ParameterValues = transfer.ParameterValues;
            this.SafetyData = transfer.SafetyData;
            return true;
        }
    }
}
