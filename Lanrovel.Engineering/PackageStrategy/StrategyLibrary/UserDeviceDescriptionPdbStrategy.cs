using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

namespace Lanrovel.PackageStrategy.StrategyLibrary
{
    /// <summary>Install strategy of the user device descriptions (PDB).</summary>
    public class UserDeviceDescriptionPdbStrategy : IInstallPackageStrategy
    {
    }
}
