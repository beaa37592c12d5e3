using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the PackagesAttributes packages.</summary>
    public class PackagesAttributesInstallStrategy : IInstallPackageStrategy
    {
    }
}
