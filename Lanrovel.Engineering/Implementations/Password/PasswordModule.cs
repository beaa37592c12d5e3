/*
 * Registers PasswordManager as the service for IPasswordManager; Initialize does nothing.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Password.Contracts.Services;

namespace Lanrovel.Implementations.Password
{
    /// <summary>Registers the password manager.</summary>
    public class PasswordModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IPasswordManager, PasswordManager>();
        }

        public void Initialize()
        {
        }
    }
}
