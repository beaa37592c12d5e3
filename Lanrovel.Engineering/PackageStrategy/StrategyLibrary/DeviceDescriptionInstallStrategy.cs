using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the DeviceDescription packages.</summary>
    public class DeviceDescriptionInstallStrategy : IInstallPackageStrategy
    {
    }
}
