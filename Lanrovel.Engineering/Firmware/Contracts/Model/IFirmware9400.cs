namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware of the 9400 family, built for one hardware revision.</summary>
    public interface IFirmware9400 : IFirmware
    {
        HwVersion9400 HwVersion { get; }

        /// <summary>The revision a multi-firmware package chose for the device.</summary>
        HwVersion9400 PreSelectedHwType { get; set; }

        /// <summary>The revision that a device's hardware revision code value stands for.</summary>
        HwVersion9400 HwVersionFromDeviceValue(string deviceValue);
    }
}
