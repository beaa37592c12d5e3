/*
 * Builds an application data entry for a parameter set file from its loaded ParameterFile, copying
 * its source and default-loading flag, and gathers the safety files beside it.
 */
using System.IO;
using System.Linq;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Implementations.ParameterFileManager;
using Xceed.FileSystem;

namespace Lanrovel.Implementations.ApplicationData
{
    /// <summary>A parameter set file; its safety data are the files of the folder "Safety" beside it.</summary>
    internal sealed class GdcFile : ApplicationDataFile, IApplicationDataFileGdc
    {
        public GdcFile(string fileName, ApplicationDataType dataType, ParameterFile content)
            : base(fileName, dataType)
        {
            this.Source = content.Source;
            this.LoadLanrovelDefault = content.LoadLanrovelDefault;
            // The folder is taken from the file's own path, so p\set.gdc looks in p\Safety; a
            // missing folder leaves the base class's empty dictionary.
            var safety = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(fileName), "Safety"));
            if (safety.Exists)
            {
                // GetFiles lists only files directly in the folder, not those in subfolders.
                this.SafetyDataAbstractFiles = safety.GetFiles().ToDictionary(file => (AbstractFile)new DiskFile(file.FullName), file => file.Name);
            }
        }

        public bool? LoadLanrovelDefault { get; }

        public GdcDataSource Source { get; }
    }
}
