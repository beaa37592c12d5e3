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

        void SetValuesToDownload(IParameterSetDownloadTransfer transfer, int numberOfParameterSets, Dictionary<int, IEnumerable<IParameterValue>> values);

        /// <summary>The number of parameter sets the device holds.</summary>
        int NumberOfParameterSets(IDevice device);

        /// <summary>Writes the safety files to the device, each under its name; false where one is not written.</summary>
        bool LoadSafetyData(IDevice device, IDictionary<AbstractFile, string> safetyFiles);
    }
}
