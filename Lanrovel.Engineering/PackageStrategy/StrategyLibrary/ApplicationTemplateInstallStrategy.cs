using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the ApplicationTemplate packages.</summary>
    public class ApplicationTemplateInstallStrategy : IInstallPackageStrategy
    {
    }
}
