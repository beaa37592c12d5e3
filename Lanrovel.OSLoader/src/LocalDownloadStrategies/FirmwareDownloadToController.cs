namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>A firmware download to a controller's file system: over FTP for "Controller_FTP", else over SFTP.</summary>
    public class FirmwareDownloadToController : FirmwareFileTransfer
    {
        protected override IServerDownload CreateTransfer(string communicationType) =>
            communicationType == "Controller_FTP" ? (IServerDownload)new ServerDownloadFtp() : new ServerDownloadSftp2();
    }
}
