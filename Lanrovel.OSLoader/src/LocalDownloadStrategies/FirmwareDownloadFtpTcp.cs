namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>A firmware download to a device's FTP server over TCP/IP.</summary>
    public class FirmwareDownloadFtpTcp : FirmwareFileTransfer
    {
        protected override IServerDownload CreateTransfer(string communicationType) => new ServerDownloadFtp();
    }
}
