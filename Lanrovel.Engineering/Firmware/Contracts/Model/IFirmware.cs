namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware opened from a firmware (.lfw) file.</summary>
    public interface IFirmware
    {
        string VariantName { get; }

        string FullVersion { get; }
    }
}
