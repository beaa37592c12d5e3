namespace Lanrovel.Engineering.PackageManagement.Contracts.Services
{
    /// <summary>Keeps the strategies that install the packages of the engineering tools.</summary>
    public interface IPackageStrategyManager
    {
        IPackageStrategyManager RegisterStrategy<T>(T strategy);
    }
}
