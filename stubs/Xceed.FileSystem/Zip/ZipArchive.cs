// Stand-in for Xceed's ZipArchive: a zip file seen as the root folder of its entries. The zip format, and the
// encryption of entries written while a password is set, are DotNetZip's.
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using Xceed.FileSystem;
using DotNetZipFile = Ionic.Zip.ZipFile;

namespace Xceed.Zip
{
    public class ZipArchive : ZippedFolder
    {
        private static readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();

        public ZipArchive(AbstractFile zipFile)
            : base(zipFile, string.Empty)
        {
        }

        /// <summary>The password of the entries written from now on into this zip file; none where empty.</summary>
        public string DefaultEncryptionPassword
        {
            get { return PasswordOf(this.ZipFile); }

            set
            {
                lock (Passwords)
                {
                    Passwords[this.ZipFile.FullName] = value;
                }
            }
        }

        public override bool IsRoot => true;

        public void CreateFolder(string name)
        {
            Update(this.ZipFile, zip =>
            {
                if (zip[name.TrimEnd('/') + "/"] == null)
                {
                    zip.AddDirectoryByName(name);
                }
            });
        }

        internal static string PasswordOf(AbstractFile zipFile)
        {
            lock (Passwords)
            {
                return Passwords.TryGetValue(zipFile.FullName, out string password) ? password : null;
            }
        }

        /// <summary>The zip file's entries, read from its current content; none while it does not exist.</summary>
        internal static List<ZipEntry> Entries(AbstractFile zipFile)
        {
            using (DotNetZipFile zip = Open(zipFile))
            {
                return new List<ZipEntry>(zip.Entries);
            }
        }

        internal static byte[] Extract(AbstractFile zipFile, string entryName)
        {
            using (DotNetZipFile zip = Open(zipFile))
            using (var content = new MemoryStream())
            {
                ZipEntry entry = zip[entryName] ?? throw new FileNotFoundException(entryName);
                entry.ExtractWithPassword(content, PasswordOf(zipFile));
                return content.ToArray();
            }
        }

        /// <summary>Reads the zip file, changes it and writes it back.</summary>
        internal static void Update(AbstractFile zipFile, System.Action<DotNetZipFile> change)
        {
            using (DotNetZipFile zip = Open(zipFile))
            {
                string password = PasswordOf(zipFile);
                if (!string.IsNullOrEmpty(password))
                {
                    zip.Password = password;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }

                change(zip);
                var content = new MemoryStream();
                zip.Save(content);
                using (Stream target = zipFile.CreateWrite())
                {
                    content.Position = 0;
                    content.CopyTo(target);
                }
            }
        }

        private static DotNetZipFile Open(AbstractFile zipFile)
        {
            if (!zipFile.Exists)
            {
                return new DotNetZipFile();
            }

            var content = new MemoryStream();
            using (Stream source = zipFile.OpenRead())
            {
                source.CopyTo(content);
            }

            content.Position = 0;
            return DotNetZipFile.Read(content);
        }
    }
}
