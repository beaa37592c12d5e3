namespace Lanrovel.Engineering.Ldp
{
    /// <summary>Where a description was loaded from.</summary>
    public class LDP
    {
        public LDP(string packageFilePath)
        {
            this.PackageFilePath = packageFilePath;
        }

        /// <summary>The file that holds the description.</summary>
        public string PackageFilePath { get; }
    }
}
