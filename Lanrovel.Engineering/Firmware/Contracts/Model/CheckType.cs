namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>How the value read back after a code transfer is checked.</summary>
    public enum CheckType
    {
        NoCheck,
        Mask,
        InverseMask,
        Include,
        StringCompareEqual,
        Version,
    }
}
