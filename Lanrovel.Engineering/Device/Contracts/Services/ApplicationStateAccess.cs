namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>What may be done with a device's application state.</summary>
    public enum ApplicationStateAccess
    {
        None,
        Read,
        ReadWrite,
    }
}
