namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware of an i500 module (XML container).</summary>
    public interface IFirmwareI500Module : IFirmware
    {
        /// <summary>The device type the firmware is for, as the device reports it.</summary>
        string EncodedType { get; }
    }
}
