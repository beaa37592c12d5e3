using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the EncoderDescription packages.</summary>
    public class EncoderDescriptionInstallStrategy : IInstallPackageStrategy
    {
    }
}
