namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>A firmware download that CommunicationHelper.GetFirmwareDownloadStrategy hands out.</summary>
    public class FirmwareDownload9400 : UnwrittenFirmwareDownload
    {
    }
}
