/*
 * Registers the module repository server and the access to it as two services by chaining the
 * container's Add calls; Initialize does nothing.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.ModuleRepository
{
    /// <summary>The module of the module repository.</summary>
    public class ModuleRepositoryModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IModuleRepositoryServer, ModuleRepositoryServer>()
                .Add<IModuleRepositoryAccess, ModuleRepositoryAccess>();
        }

        public void Initialize()
        {
        }
    }
}
