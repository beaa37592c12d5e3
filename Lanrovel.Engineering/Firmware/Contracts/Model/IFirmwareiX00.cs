namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware of the i700/i900 family (Corial devices, inverters, MIS modules).</summary>
    public interface IFirmwareiX00 : IFirmware
    {
        IxSubType SubType { get; }

        /// <summary>The hardware platforms the firmware runs on, comma-separated.</summary>
        string HwPlatform { get; }
    }
}
