/*
 * The reasons a firmware download can end with; NoError comes first, so it is value 0 and the
 * default of a field of this type.
 */
namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>Why a firmware download failed.</summary>
    public enum FirmwareDownloadError
    {
        NoError,
        ChecksumError,
        MemoryError,
        SFtp,
        OpcUa,
        OswlNoConnection,
        OpcUAClassicConnectFailed,
        ReadStatusFailed,
        ReconnectTimeout,
        InternalProgramming,
        DeviceProgramming,
        OpcUaClassicProgramming,
        OpcUaClassicCritical,
        FileTransfer,
    }
}
