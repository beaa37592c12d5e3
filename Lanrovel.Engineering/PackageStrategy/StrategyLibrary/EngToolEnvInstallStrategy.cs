using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the EngToolEnv packages.</summary>
    public class EngToolEnvInstallStrategy : IInstallPackageStrategy
    {
    }
}
