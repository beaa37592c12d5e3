using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the ErrorHints packages.</summary>
    public class ErrorHintsInstallStrategy : IInstallPackageStrategy
    {
    }
}
