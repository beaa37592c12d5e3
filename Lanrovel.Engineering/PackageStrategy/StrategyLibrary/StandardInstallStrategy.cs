using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the Standard packages.</summary>
    public class StandardInstallStrategy : IInstallPackageStrategy
    {
    }
}
