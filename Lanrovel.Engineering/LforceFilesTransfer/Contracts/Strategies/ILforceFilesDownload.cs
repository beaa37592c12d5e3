using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.SystemFacade;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.Strategies
{
    /// <summary>The device strategy that puts project files on a device.</summary>
    public interface ILforceFilesDownload
    {
        bool HasLforceProjectFilesDownload { get; }

        NonBusServerCommunication TypeOfDownloadCommunication { get; }

        bool DontSaveParameterSetAfterDownload { get; }

        bool SupportsDeviceApplicationDownloadInEasyStarter { get; }

        /// <summary>Downloads the files; false where it fails (reported through the notification).</summary>
        bool DownloadLforceProjectFiles(IApplicationDataFile applicationDataFile, ILforceProjectsFilesDownloadParameter parameter, ILforceProjectsFilesTransferNotification notification);

        void Abort();

        /// <summary>Runs after the transfer that used this strategy has ended.</summary>
        void PostTransferAction(ITransfer transfer, ITransferMessageHandler messageHandler);

        bool SaveParameterSetAvailable(IDevice device);

        bool OfferToEnableController(IDevice device);
    }
}
