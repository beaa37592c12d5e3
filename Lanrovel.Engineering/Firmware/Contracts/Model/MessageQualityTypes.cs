namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>
    /// Qualities of a message; warning, error, debug and info carry the numbers the firmware log
    /// file sorts them by.
    /// </summary>
    public enum MessageQualityTypes
    {
        Success = 1,
        Warning = 2,
        Error = 4,
        DebugMessage = 8,
        Info = 16,
        StatusMessage = 64,
        LoggingOnly = 128,
        Areyousure = 256,
    }
}
