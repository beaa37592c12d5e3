namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// A firmware download through the file services of the Soltano channel ("EASY USB" for the
    /// onboard USB, else "EASY TCP/IP"), the channel file transfer that <see cref="ServerDownloadOpcUa"/>
    /// carries out for any channel.
    /// </summary>
    public class FirmwareDownloadFileTransferSoltano : FirmwareFileTransfer
    {
        protected override IServerDownload CreateTransfer(string communicationType) =>
            new ServerDownloadOpcUa(communicationType == "OnboardUsb" ? "EASY USB" : "EASY TCP/IP");
    }
}
