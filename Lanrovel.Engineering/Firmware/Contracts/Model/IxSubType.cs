namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>The kind of device an i700/i900 firmware is for.</summary>
    public enum IxSubType
    {
        Corial,
        Inverter,
        MisOnly,
    }
}
