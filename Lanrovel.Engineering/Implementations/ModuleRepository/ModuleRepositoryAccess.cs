using System.IO;
using System.Xml.Linq;
using Lanrovel.Engineering.Lpk.Manifest;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.ModuleRepository
{
    /// <summary>
    /// Reads the packages of this machine's repository: a description file is its own package, named and
    /// versioned by the Name and Version of its root element.
    /// </summary>
    internal sealed class ModuleRepositoryAccess : IModuleRepositoryAccess
    {
        public PackageManifest GetPackageManifest(FileInfo packageFile)
        {
            if (!packageFile.Exists)
            {
                return null;
            }

            XElement root = XDocument.Load(packageFile.FullName).Root;
            return new PackageManifest((string)root.Attribute("Name"), (string)root.Attribute("Version"));
        }
    }
}
