using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the LibrariesFile packages.</summary>
    public class LibrariesFileInstallStrategy : IInstallPackageStrategy
    {
    }
}
