/*
 * Imports data into a device from another project device of the same type whose connection state
 * is the opposite. ImportAllData lets the user pick the source from GetDeviceList. TransferAllData
 * then runs a download when the target is connected and an upload otherwise, inside a transfer
 * dialog. An upload changes the workbench only when the user presses Apply, which runs
 * ApplyUploadTransferData. A successful download can go on to copy safety data through
 * ApplySafetyData if the user agrees.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.Transfers;
using Lanrovel.Engineering.Gui.Common;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using static Lanrovel.Engineering.SystemManager;
using Lanrovel.Gui.CommonDialogs;
using Lanrovel.Gui.DataTransfer;
using Lanrovel.Gui.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400.FunctionExtensions
{
    public class ImportDataFunctionExtension : IImportDataFunctionExtension
    {
        public object Context { get; set; }

        public bool SupportsImportParameterset(IDevice device)
        {
            return true;
        }

        public bool SupportsImportAllData(IDevice device)
        {
            return true;
        }

        public void ImportAllData(IWin32Window owner, IDevice device)
        {
            IDevice srcIDevice;
            using (DeviceSelectionForm deviceSelectionForm = new DeviceSelectionForm())
            {
                deviceSelectionForm.Text = Strings.SelectAnotherDevice;
                // The list holds only candidates with the same encoded type and the opposite
                // connection state, so the target itself never appears.
                deviceSelectionForm.Initialize(device, GetDeviceList(device));
                // Any result other than OK ends the import without transferring anything, and so
                // does an OK with no selected device.
                if (deviceSelectionForm.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                srcIDevice = deviceSelectionForm.SelectedDevice;
            }

            if (srcIDevice == null)
            {
                return;
            }

            this.TransferAllData(owner, srcIDevice, device);
        }

        /// <summary>Takes all data of the source device into the device, the transfer's direction given by the device's connection.</summary>
        internal void TransferAllData(IWin32Window owner, IDevice srcIDevice, IDevice device)
        {
            // The target's connection state decides the direction. When the target is connected,
            // the source's data is written to it; otherwise the connected source is read and its
            // values are kept for the Apply step.
            bool hasConnection = (GetService<IConnectionManager>().GetConnection(device) != null);
            IDataTransferManager dataTransferManager = GetService<IDataTransferManager>();
            ITransferProcess transferProcess = dataTransferManager.CreateTransferProcess();

            using( GenericTransferForm transferForm = new GenericTransferForm() ) {
                if( hasConnection ) {
                    dataTransferManager.Add( transferProcess, new DownloadAllDataTransfer( srcIDevice, device ) );
                    transferForm.Text = Strings.WriteParametersetToDevice;
                    // A download needs no follow-up step, so the dialog closes by itself.
                    transferForm.AutoClose = true;
                }
                else {
                    dataTransferManager.Add( transferProcess, new UploadAllDataTransfer( srcIDevice, device ) );
                    transferForm.Text = Strings.ReadDataFromDevice;
                    transferForm.AutoClose = false;
                    transferForm.ApplyButtonText = Strings.Apply;
                    transferForm.ApplyButtonClicked += ( sender, args ) =>
                    {
                        // When applying fails the handler gets false, so the dialog stays open.
                        args.CloseDialog = ApplyUploadTransferData( args.TransferProcess );
                    };
                }

                transferForm.Initialize(transferProcess);
                transferForm.ShowDialog(owner);

                // Safety data is offered only after a successful download from a source that has a
                // parameterised safety option in the workbench. Uploads write safety data inside
                // ApplyUploadTransferData instead.
                if( hasConnection && transferProcess.Successful 
                    && GetService<ISafetyManager>().HasParameterisedSafetyOption( srcIDevice, HostApplication.Workbench ) ) {
                    if( DialogResult.Yes == MessageBox.Show( owner, Strings.SafetyParameterMessageText, Strings.TransferSafetyParameters, MessageBoxButtons.YesNo, MessageBoxIcon.Question ) ) {
                        //write safety parameterset
                        foreach( ITransfer transfer in transferProcess.Transfers ) {
                            ApplySafetyData( transfer );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each upload's values into the workbench target, then its safety data. Returns
        /// true so the dialog can close. Returns false for a null process, or on any exception,
        /// which is traced and shown to the user.
        /// </summary>
        private bool ApplyUploadTransferData(ITransferProcess transferProcess)
        {
            if (transferProcess == null)
            {
                return false;
            }

            try
            {
                foreach (ITransfer transfer in transferProcess.Transfers)
                {
                    UploadAllDataTransfer uploadTransfer = transfer as UploadAllDataTransfer;
                    if (uploadTransfer != null)
                    {
                        List<IParameterValue> validParameterValues = new List<IParameterValue>(uploadTransfer.TargetParameterValues.Count);
                        IParameterManager parameterManager = GetService<IParameterManager>();
                        foreach (IParameterValue validParameterValue in uploadTransfer.TargetParameterValues)
                        {
                            // Values are matched to the target by parameter id; a value whose
                            // parameter the target lacks is dropped.
                            IParameter parameter = parameterManager.GetParameter(uploadTransfer.TargetDevice, validParameterValue.Parameter.Id);
                            if (parameter != null)
                            {
                                // Each value is recreated against the target's own parameter and
                                // kept only if valid. For example, if three of five values are
                                // valid, only those three are written.
                                IParameterValue parameterValue = parameterManager.CreateParameterValue(parameter, validParameterValue.Value, null);
                                if (parameterValue.IsValid)
                                {
                                    validParameterValues.Add(parameterValue);
                                }
                            }
                        }
                        // All kept values are written in one call, even when none are left.
                        parameterManager.Write(validParameterValues, ParameterValueDataSource.Communication);

                        ApplySafetyData(transfer);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                GetTracing(this).Exception("ApplyTransferData", ex);
                MessageBox.Show(Strings.ApplyUploadError, CommonResources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Handles both transfer kinds; a transfer of any other type does nothing.
        /// </summary>
        private void ApplySafetyData( ITransfer transfer ) {
            ISafetyManager safetyService = GetService<ISafetyManager>();
            UploadAllDataTransfer uploadTransfer = transfer as UploadAllDataTransfer;
            // For an upload that produced safety data, the safety set, its CRC and the download
            // password go to the target device in the workbench.
            if( uploadTransfer != null && uploadTransfer.TargetSafetyData != null ) {
                //write safety parameterset to device in workbench
                safetyService.SetSafetyParameterset( uploadTransfer.TargetDevice, uploadTransfer.TargetSafetyData.ParameterSet, uploadTransfer.TargetSafetyData.ParameterSetCrc );
                safetyService.SetDownloadPassword( uploadTransfer.TargetDevice, uploadTransfer.TargetSafetyData.DownloadPassword );
            }

            DownloadAllDataTransfer downloadTransfer = transfer as DownloadAllDataTransfer;
            if( downloadTransfer != null ) {
                // For a download, the source's safety set, CRC and download password are copied
                // only when the device has a parameterised safety option in the workbench.
                if( safetyService.HasParameterisedSafetyOption( downloadTransfer.Device, HostApplication.Workbench ) ) {
                    //direct download without any popups
                    byte[] paramSet = safetyService.GetSafetyParameterset( downloadTransfer.SourceDevice );
                    ulong paramSetCrc = safetyService.GetSafetyParametersetCrc( downloadTransfer.SourceDevice );
                    safetyService.SetSafetyParameterset( downloadTransfer.Device, paramSet, paramSetCrc );

                    byte[] downloadPw = safetyService.GetDownloadPassword( downloadTransfer.SourceDevice );
                    safetyService.SetDownloadPassword( downloadTransfer.Device, downloadPw );
                }
            }
        }

        /// <summary>
        /// Lists devices whose description has exactly the base device's encoded type, compared
        /// case-sensitively, and whose connection state differs from the base device's. For an
        /// online base device only offline devices of that type qualify, so the base device itself
        /// is always excluded.
        /// </summary>
        internal ICollection<IDevice> GetDeviceList(IDevice baseDevice)
        {
            List<IDevice> deviceList = new List<IDevice>();
            IDeviceManager deviceManager = GetService<IDeviceManager>();
            IDescriptionManager descriptionManager = GetService<IDescriptionManager>();
            IConnectionManager connectionManager = GetService<IConnectionManager>();
            IDeviceDescription desc = descriptionManager.GetDescription(baseDevice);
            string encodedType = desc.Identity.EncodedType;
            bool baseDeviceHasConnection = connectionManager.GetConnection(baseDevice) != null;
            foreach (IDevice device in deviceManager.Devices)
            {
                desc = descriptionManager.GetDescription(device);
                if (encodedType.Equals(desc.Identity.EncodedType))
                {
                    bool hasConnection = connectionManager.GetConnection(device) != null;
                    if (baseDeviceHasConnection != hasConnection)
                    {
                        deviceList.Add(device);
                    }
                }
            }
            return deviceList;
        }
    }
}
