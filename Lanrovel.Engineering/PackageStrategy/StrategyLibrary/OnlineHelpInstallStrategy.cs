using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the OnlineHelp packages.</summary>
    public class OnlineHelpInstallStrategy : IInstallPackageStrategy
    {
    }
}
