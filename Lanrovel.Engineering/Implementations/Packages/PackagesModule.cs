using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.Packages
{
    /// <summary>
    /// The module of the package management; the program registers its install strategies through
    /// the callback when the module is initialized.
    /// </summary>
    public class PackagesModule : IEngineeringModule
    {
        private readonly Action<IPackageStrategyManager> registerStrategies;

        public PackagesModule(Action<IPackageStrategyManager> registerStrategies)
        {
            this.registerStrategies = registerStrategies;
        }

        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IPackageStrategyManager, PackageStrategyManager>();
        }

        public void Initialize()
        {
            this.registerStrategies?.Invoke(SystemManager.GetService<IPackageStrategyManager>());
        }
    }
}
