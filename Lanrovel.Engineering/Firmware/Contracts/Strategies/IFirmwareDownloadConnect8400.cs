namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>A download that connects to the device's boot loader through a USB serial adapter.</summary>
    public interface IFirmwareDownloadConnect8400
    {
        bool Connect(string serialNumber);
    }
}
