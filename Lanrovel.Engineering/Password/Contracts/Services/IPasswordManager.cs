using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Password.Contracts.Services
{
    /// <summary>The password protection of devices.</summary>
    public interface IPasswordManager
    {
        /// <summary>Whether the device type can be protected by a password.</summary>
        bool HasPasswordFunctionality(IDevice device);

        /// <summary>Whether the device is protected by a password now.</summary>
        bool IsProtected(IDevice device);
    }
}
