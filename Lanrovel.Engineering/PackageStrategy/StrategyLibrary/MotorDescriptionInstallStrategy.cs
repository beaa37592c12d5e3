using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the MotorDescription packages.</summary>
    public class MotorDescriptionInstallStrategy : IInstallPackageStrategy
    {
    }
}
