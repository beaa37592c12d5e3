using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Strategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.DataTransfer
{
    /// <summary>
    /// The download of a device application as the transfer window runs it: the download, then the
    /// post-transfer action of the device's download strategy; it ends when both have.
    /// </summary>
    public class DownloadDeviceApplicationTransfer : ITransfer
    {
        private readonly ITransfer download;
        private bool running = true;

        public DownloadDeviceApplicationTransfer(ITransfer download)
        {
            this.download = download;
        }

        public IDevice Device => this.download.Device;

        public TransferState State => this.running ? TransferState.InProgress : this.download.State;

        public bool IsSequential => this.download.IsSequential;

        public void Execute(ITransferMessageHandler messageHandler)
        {
            this.download.Execute(messageHandler);
            SystemManager.GetService<IDeviceStrategyManager>().GetStrategy<ILforceFilesDownload>(this.Device)?.PostTransferAction(this.download, messageHandler);
            this.running = false;
            messageHandler.NotifyFinished(this);
        }

        public void Abort()
        {
            this.download.Abort();
        }
    }
}
