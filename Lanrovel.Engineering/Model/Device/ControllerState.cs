namespace Lanrovel.Model.Device
{
    /// <summary>Whether a device's controller may drive the motor.</summary>
    public enum ControllerState
    {
        Enabled,
        Inhibited,
    }
}
