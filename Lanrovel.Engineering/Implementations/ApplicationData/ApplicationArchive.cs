using System;
using System.Linq;
using System.Xml.Linq;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Lanrovel.Implementations.ApplicationData
{
    /// <summary>
    /// A zip archive of application data (Lforce project files, device application): its files, those of
    /// its folder "Safety" as the safety data, and its manifest ApplicationData.xml, whose root element's
    /// attributes state the index values (PlcDesignerExportFolder, VisiWinNetExportFolder) and the
    /// encoded type of the device it is made for (EncodedType).
    /// </summary>
    internal sealed class ApplicationArchive : ApplicationDataFile
    {
        private const string Manifest = "ApplicationData.xml";
        private const string SafetyFolder = "Safety";

        private ApplicationArchive(string fileName, ApplicationDataType dataType, AbstractFile[] files)
            : base(fileName, dataType, files.Where(file => file.Name != Manifest && !InSafetyFolder(file)))
        {
            this.SafetyDataAbstractFiles = files.Where(InSafetyFolder).ToDictionary(file => file, file => file.Name);
            AbstractFile manifest = files.FirstOrDefault(file => file.Name == Manifest);
            if (manifest != null)
            {
                XElement root;
                using (var content = manifest.OpenRead())
                {
                    root = XDocument.Load(content).Root;
                }

                this.LdaEncodedType = (string)root.Attribute("EncodedType");
                foreach (ApplicationDataIndex index in Enum.GetValues(typeof(ApplicationDataIndex)))
                {
                    string value = (string)root.Attribute(index.ToString().Substring("Ida_".Length));
                    if (value != null)
                    {
                        this.IndexValues[index] = value;
                    }
                }
            }
        }

        /// <summary>The archive; null where it cannot be read as one.</summary>
        public static ApplicationArchive Open(string fileName, ApplicationDataType dataType)
        {
            try
            {
                return new ApplicationArchive(fileName, dataType, new ZipArchive(new DiskFile(fileName)).GetFiles(true));
            }
            catch (Exception exception) when (exception is Ionic.Zip.ZipException || exception is System.Xml.XmlException)
            {
                return null;
            }
        }

        private static bool InSafetyFolder(AbstractFile file)
        {
            return file.FullName.EndsWith("/" + SafetyFolder + "/" + file.Name, StringComparison.Ordinal);
        }
    }
}
