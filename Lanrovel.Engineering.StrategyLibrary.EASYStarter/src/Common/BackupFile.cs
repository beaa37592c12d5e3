using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;

namespace Lanrovel.Engineering.StrategyLibrary.Common
{
    /// <summary>
    /// A new backup archive of a device's project files, in the folder Lanrovel/Backup of the user's home
    /// folder, named after the time it is made.
    /// </summary>
    public class BackupFile
    {
        public BackupFile()
        {
            try
            {
                string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Lanrovel", "Backup")).FullName;
                this.FileName = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "Backup_{0:yyyyMMdd_HHmmss_fff}.zip", DateTime.Now));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                this.FileName = string.Empty;
            }
        }

        /// <summary>The archive's file; empty where its folder cannot be made.</summary>
        public string FileName { get; }

        /// <summary>
        /// The content of an export folder's ExportFolderContent.xml in the backup: the folder the files
        /// came from and the device they were taken from; null without a description of the data.
        /// </summary>
        public static List<byte> GetContent(IDataContentDescription backUpData, string folder)
        {
            if (backUpData == null)
            {
                return null;
            }

            var content = new XElement("ExportFolderContent", new XAttribute("Folder", folder ?? string.Empty), new XAttribute("EncodedType", backUpData.EncodedType ?? string.Empty));
            return new List<byte>(Encoding.UTF8.GetBytes(content.ToString()));
        }
    }
}
