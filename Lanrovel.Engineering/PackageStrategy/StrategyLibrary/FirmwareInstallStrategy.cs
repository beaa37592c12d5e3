using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Installs firmware packages.</summary>
    public class FirmwareInstallStrategy : IInstallPackageStrategy
    {
    }
}
