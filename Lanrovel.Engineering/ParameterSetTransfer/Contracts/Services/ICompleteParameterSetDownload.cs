using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
using Lanrovel.Model.Device;
using Xceed.FileSystem;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services
{
    /// <summary>Downloads the complete parameter sets of a device, and its safety data.</summary>
    public interface ICompleteParameterSetDownload
    {
        IParameterSetDownloadTransfer GetParameterSetDownloadTransfer(IDevice device);

        /// <summary>Before the download: inhibit the controller, stop the application; after it: start the application, enable the controller.</summary>
        void SetStartStopOptions(IParameterSetDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController);

        /// <summary>
        /// The values to write, by parameter set: with parameterSets 0 those of key 0 go to the device's
        /// active set, with n those of sets 1 to n to those sets.
        /// </summary>
        void SetValuesToDownload(IParameterSetDownloadTransfer transfer, int parameterSets, Dictionary<int, IEnumerable<IParameterValue>> values);

        /// <summary>The number of parameter sets the device holds.</summary>
        int NumberOfParameterSets(IDevice device);

        /// <summary>Writes the safety files to the device, each under its name; false where one is not written.</summary>
        bool LoadSafetyData(IDevice device, IDictionary<AbstractFile, string> safetyFiles);
    }
}
