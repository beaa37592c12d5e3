using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the MotorWithUserPackageId packages.</summary>
    public class MotorWithUserPackageIdInstallStrategy : IInstallPackageStrategy
    {
    }
}
