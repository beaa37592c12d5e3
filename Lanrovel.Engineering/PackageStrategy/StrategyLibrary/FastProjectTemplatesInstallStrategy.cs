using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the FastProjectTemplates packages.</summary>
    public class FastProjectTemplatesInstallStrategy : IInstallPackageStrategy
    {
    }
}
