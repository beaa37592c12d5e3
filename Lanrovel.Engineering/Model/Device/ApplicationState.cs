namespace Lanrovel.Model.Device
{
    /// <summary>Whether the application (PLC program) on a device runs.</summary>
    public enum ApplicationState
    {
        Running,
        Stopped,
    }
}
