namespace Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies
{
    /// <summary>A strategy that installs one kind of package.</summary>
    public interface IInstallPackageStrategy
    {
    }
}
