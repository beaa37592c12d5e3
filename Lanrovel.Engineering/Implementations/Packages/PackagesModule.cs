using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.Packages
{
    /// <summary>Registers the package strategy manager, which the start-up fills with its install strategies.</summary>
    public class PackagesModule : ManagerModule<IPackageStrategyManager>
    {
        public PackagesModule(Action<IPackageStrategyManager> registerStrategies)
            : base(registerStrategies)
        {
        }

        public override void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IPackageStrategyManager, PackageStrategyManager>();
        }
    }
}
