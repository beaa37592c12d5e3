using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the FastProfile packages.</summary>
    public class FastProfileInstallStrategy : IInstallPackageStrategy
    {
    }
}
