using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the Firmware packages.</summary>
    public class FirmwareInstallStrategy : IInstallPackageStrategy
    {
    }
}
