/*
 * Supplies what the download steps read: the pre-loader and ex-loader with their timeouts, the
 * control card version check, the expected manufacturer and device ids, the reply bytes that
 * acknowledge or refuse each step, and the binary's size, flash block size and download info
 * offset. GetBaudRateIndex gives the byte that stands for a baud rate.
 */
namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware loaded over a COM port with a pre-loader and an ex-loader.</summary>
    public interface IFirmwareGlobalDrive : IFirmware
    {
        byte CpuId { get; }

        string CpuType { get; }

        string PreLoader { get; }

        string ExLoader { get; }

        int PreLoaderTimeout { get; }

        int ExLoaderTimeout { get; }

        int CheckCtrlCardVersion { get; }

        int CheckCtrlCardTimeout { get; }

        uint SupportedCtrlCardVersion { get; }

        int CheckFlashTimeout { get; }

        ReadOnlyCollection<uint> ManufacturerId { get; }

        ReadOnlyCollection<uint> DeviceId { get; }

        bool Check1ByteOfManufacturerId { get; }

        bool Check1ByteOfDeviceId { get; }

        byte ManufacturerIdAcknowledge { get; }

        byte DeviceIdAcknowledge { get; }

        byte FlashAcknowledge { get; }

        byte FlashNak { get; }

        byte FlashIdBlock { get; }

        int ClearFlashTimeout { get; }

        string FullFileName { get; }

        uint SizeBin { get; }

        uint FlashBlockSize { get; }

        uint DownloadInfoOffset { get; }

        byte BaudRateAcknowledge { get; }

        byte GetBaudRateIndex(int baudRate);
    }
}
