namespace Lanrovel.Engineering.Firmware.Contracts.IoTraceCodes
{
    /// <summary>Qualities of log lines beyond those of a message; internal info logs like info.</summary>
    public enum StatusCode
    {
        InternalInfo = 0x8010,
    }
}
