namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>A firmware download to a removable data medium, whose folder is the address; the device loads it from there.</summary>
    public class FirmwareDownloadRemovableDataMedia : FirmwareFileTransfer
    {
        protected override IServerDownload CreateTransfer(string communicationType) => new ServerDownloadFolder();
    }
}
