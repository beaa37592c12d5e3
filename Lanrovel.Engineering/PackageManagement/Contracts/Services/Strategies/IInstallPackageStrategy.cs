namespace Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies
{
    /// <summary>Installs one kind of package.</summary>
    public interface IInstallPackageStrategy
    {
    }
}
