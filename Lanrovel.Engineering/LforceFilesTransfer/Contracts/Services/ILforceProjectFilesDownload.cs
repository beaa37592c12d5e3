using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.Services
{
    /// <summary>Downloads project files (controller projects, device applications) to devices.</summary>
    public interface ILforceProjectFilesDownload
    {
        /// <summary>A new download to the device; null where no download strategy serves it.</summary>
        ILforceProjectsFilesDownloadTransfer GetLforceProjectFilesDownloadTransfer(IDevice device);

        /// <summary>Before the download: inhibit the controller, stop the application; after it: start the application, enable the controller.</summary>
        void SetStartStopOptions(ILforceProjectsFilesDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController);

        void SetValuesToDownload(ILforceProjectsFilesDownloadTransfer transfer, IApplicationDataFile applicationData, ILforceProjectsFilesDownloadParameter parameter);
    }
}
