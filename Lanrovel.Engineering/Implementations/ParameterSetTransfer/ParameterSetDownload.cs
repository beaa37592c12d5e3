/*
 * Hands out the transfers that write parameter sets to a device and save them, and answers what a
 * device can do. A caller gets a ParameterSetDownloadTransfer from
 * GetParameterSetDownloadTransfer, then sets its options and values through the
 * SetStartStopOptions and SetValuesToDownload methods, which cast it back. Saving alone goes
 * through a SaveParameterSetTransfer, whose memory choice is read from IsDataToBeSavedInOEMUser
 * when the transfer is created. Safety files are written straight through the device's connection.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.DeviceApplication.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;
using Xceed.FileSystem;

namespace Lanrovel.Implementations.ParameterSetTransfer
{
    /// <summary>
    /// Downloads parameter sets to devices and saves them there (the code of the description's group
    /// "SaveParameterSet": 1 saves in the user's memory, 2 in the OEM's). A device holds one parameter set.
    /// </summary>
    internal sealed class ParameterSetDownload : IParameterSetDownload, ICompleteParameterSetDownload, ISaveParameterSet
    {
        /// <summary>
        /// Shared with SaveParameterSetTransfer, which writes this function.
        /// </summary>
        internal const string SaveFunction = "SaveParameterSet";
        private const string SafetyFolder = "/NVM/safety/";

        [Dependency]
        public IConnectionManager ConnectionManager { get; set; }

        [Dependency]
        public IDeviceFileServices DeviceFileServices { get; set; }

        /// <summary>
        /// Read only in GetSaveParameterSetTransfer; a transfer already made keeps the choice it
        /// was given.
        /// </summary>
        public bool IsDataToBeSavedInOEMUser { get; set; }

        public IParameterSetDownloadTransfer GetParameterSetDownloadTransfer(IDevice device)
        {
            return device == null ? null : new ParameterSetDownloadTransfer(device);
        }

        public void SetStartStopOptions(IParameterSetDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController, bool loadLanrovelDefault, bool saveParameterSet)
        {
            var download = (ParameterSetDownloadTransfer)transfer;
            download.SetStartStopOptions(inhibitController, stopApplication, startApplication, enableController);
            download.LoadLanrovelDefault = loadLanrovelDefault;
            download.SaveParameterSet = saveParameterSet;
        }

        /// <summary>
        /// Leaves LoadLanrovelDefault and SaveParameterSet as they were on the transfer.
        /// </summary>
        public void SetStartStopOptions(IParameterSetDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController)
        {
            ((ParameterSetDownloadTransfer)transfer).SetStartStopOptions(inhibitController, stopApplication, startApplication, enableController);
        }

        /// <summary>The device holds one parameter set, so the values of every set given go to it, in the order of the sets.</summary>
        public void SetValuesToDownload(IParameterSetDownloadTransfer transfer, int parameterSets, Dictionary<int, IEnumerable<IParameterValue>> values)
        {
            ((ParameterSetDownloadTransfer)transfer).Values = values.OrderBy(set => set.Key).SelectMany(set => set.Value).ToList();
        }

        /// <summary>
        /// Always one, whatever the device.
        /// </summary>
        public int NumberOfParameterSets(IDevice device)
        {
            return 1;
        }

        /// <summary>Writes the files to the device's folder /NVM/safety.</summary>
        public bool LoadSafetyData(IDevice device, IDictionary<AbstractFile, string> safetyFiles)
        {
            var connection = this.ConnectionManager.GetConnection(device);
            // All stops at the first write that reports an error, so later files are not written;
            // an empty dictionary returns true. Each file is read whole into memory and written
            // under the dictionary value as its name, so a value of "a.bin" goes to
            // /NVM/safety/a.bin.
            return safetyFiles.All(file =>
            {
                using (var content = new System.IO.MemoryStream())
                {
                    using (var source = file.Key.OpenRead())
                    {
                        source.CopyTo(content);
                    }

                    return !this.DeviceFileServices.WriteFile(connection, SafetyFolder + file.Value, content.ToArray(), null).HasError;
                }
            });
        }

        public bool CanSaveParameterSet(IDevice device)
        {
            // The device can save where its description has the SaveParameterSet function.
            return Lanrovel.Implementations.Device.FunctionParameters.Get(device, SaveFunction) != null;
        }

        public ISaveParameterSetTransfer GetSaveParameterSetTransfer(IDevice device)
        {
            return new SaveParameterSetTransfer(device, this.IsDataToBeSavedInOEMUser);
        }
    }
}
