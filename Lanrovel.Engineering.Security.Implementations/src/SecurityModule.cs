/*
 * Registers SecurityService as the ISecurityService implementation in the engineering service
 * container; Initialize has nothing to do.
 */
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations;

namespace Lanrovel.Engineering.Security.Implementations
{
    public class SecurityModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ISecurityService, SecurityService>();
        }

        public void Initialize()
        {
        }
    }
}
