namespace Lanrovel.Engineering.Lpk.Manifest
{
    /// <summary>What a package states about itself: its name and version.</summary>
    public class PackageManifest
    {
        public PackageManifest(string name, string version)
        {
            this.PackageName = new PackageName(name);
            this.Version = version;
        }

        public PackageName PackageName { get; }

        public string Version { get; }
    }
}
