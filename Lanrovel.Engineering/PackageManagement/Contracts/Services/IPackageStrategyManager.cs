namespace Lanrovel.Engineering.PackageManagement.Contracts.Services
{
    /// <summary>Holds the strategies of the package management, filed under the type they are registered as.</summary>
    public interface IPackageStrategyManager
    {
        IPackageStrategyManager RegisterStrategy<T>(T strategy) where T : class;
    }
}
