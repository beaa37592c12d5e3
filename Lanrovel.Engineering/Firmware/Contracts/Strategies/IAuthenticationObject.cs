namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>How to log in to a device's file server.</summary>
    public interface IAuthenticationObject
    {
        string Password { get; }

        int Port { get; }
    }
}
