namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>A download that connects to the device over a COM port.</summary>
    public interface IFirmwareDownloadConnectGlobalDrive
    {
        bool Connect(string serialNumber, int baudRateBootsTrap, int baudRateTransfer, string downloadModuleNumber, bool setBootstrapByDtr);
    }
}
