namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>What the ID tag of a device tells: its hardware version and device type.</summary>
    public interface IReadIdTagResultHandler
    {
        int HardwareVersion { get; set; }

        string AppDevTypeFromId { get; set; }
    }
}
