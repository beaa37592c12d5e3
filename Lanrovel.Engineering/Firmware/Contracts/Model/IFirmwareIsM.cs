namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware of the i-series Motec family (XML container).</summary>
    public interface IFirmwareIsM : IFirmware
    {
        /// <summary>The device type the firmware is for, as the device reports it.</summary>
        string EncodedType { get; }
    }
}
