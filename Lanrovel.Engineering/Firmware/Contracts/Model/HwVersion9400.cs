namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>Hardware revisions of the 9400 family.</summary>
    public enum HwVersion9400
    {
        Unknown,
        B0001,
        B0002,
        B0003,
        B0004,
        B0005,
    }
}
