/*
 * Creates project file download transfers for devices whose strategy offers them, and configures
 * those transfers afterwards. A caller gets a transfer first. It then sets the start/stop options,
 * the application data and the parameter before the transfer runs, because the transfer's download
 * reads them.
 */
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Services;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Strategies;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.LforceFilesTransfer
{
    /// <summary>Downloads project files to the devices that have a download strategy for them.</summary>
    internal sealed class LforceProjectFilesDownload : ILforceProjectFilesDownload
    {
        /// <summary>
        /// Filled by Unity property injection when the container builds this class.
        /// </summary>
        [Dependency]
        public IDeviceStrategyManager DeviceStrategyManager { get; set; }

        public ILforceProjectsFilesDownloadTransfer GetLforceProjectFilesDownloadTransfer(IDevice device)
        {
            ILforceFilesDownload strategy = this.DeviceStrategyManager.GetStrategy<ILforceFilesDownload>(device);
            // Null when the device has no download strategy or the strategy reports no project
            // files download.
            return strategy != null && strategy.HasLforceProjectFilesDownload ? new LforceProjectsFilesDownloadTransfer(device, strategy) : null;
        }

        /// <summary>
        /// Only transfers made by this class can be passed here or to SetValuesToDownload; any
        /// other implementation fails the cast.
        /// </summary>
        public void SetStartStopOptions(ILforceProjectsFilesDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController)
        {
            ((LforceProjectsFilesDownloadTransfer)transfer).SetStartStopOptions(inhibitController, stopApplication, startApplication, enableController);
        }

        public void SetValuesToDownload(ILforceProjectsFilesDownloadTransfer transfer, IApplicationDataFile applicationData, ILforceProjectsFilesDownloadParameter parameter)
        {
            var download = (LforceProjectsFilesDownloadTransfer)transfer;
            download.ApplicationData = applicationData;
            download.Parameter = parameter;
        }
    }
}
