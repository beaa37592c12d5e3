namespace Lanrovel.Model.Device
{
    /// <summary>A module plugged into a slot of a device (a fieldbus, I/O or safety module).</summary>
    public interface IDeviceModule
    {
        string DisplayName { get; }
    }
}
