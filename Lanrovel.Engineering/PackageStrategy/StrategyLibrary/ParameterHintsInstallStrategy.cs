using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the ParameterHints packages.</summary>
    public class ParameterHintsInstallStrategy : IInstallPackageStrategy
    {
    }
}
