using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the Application9400 packages.</summary>
    public class Application9400InstallStrategy : IInstallPackageStrategy
    {
    }
}
