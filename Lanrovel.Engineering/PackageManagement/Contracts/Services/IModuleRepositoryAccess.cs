using System.IO;
using Lanrovel.Engineering.Lpk.Manifest;

namespace Lanrovel.Engineering.PackageManagement.Contracts.Services
{
    /// <summary>Reads the packages of the module repository.</summary>
    public interface IModuleRepositoryAccess
    {
        /// <summary>The manifest of the package file; null where it has none.</summary>
        PackageManifest GetPackageManifest(FileInfo packageFile);
    }
}
