using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services
{
    /// <summary>Downloads parameter set values to a device.</summary>
    public interface IParameterSetDownload
    {
        /// <summary>A new download to the device; null where it cannot take one.</summary>
        IParameterSetDownloadTransfer GetParameterSetDownloadTransfer(IDevice device);

        /// <summary>
        /// What the transfer does around the download: before it, inhibit the controller and stop the
        /// application, and load the Lanrovel default values; after it, start the application,
        /// enable the controller and save the parameter set in the device.
        /// </summary>
        void SetStartStopOptions(IParameterSetDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController, bool loadLanrovelDefault, bool saveParameterSet);

        /// <summary>
        /// The values to write, by parameter set: with parameterSets 0 those of key 0 go to the device's
        /// active set, with n those of sets 1 to n to those sets.
        /// </summary>
        void SetValuesToDownload(IParameterSetDownloadTransfer transfer, int parameterSets, Dictionary<int, IEnumerable<IParameterValue>> values);
    }
}
