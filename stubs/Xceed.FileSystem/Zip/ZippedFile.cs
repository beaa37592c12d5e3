// Stand-in for Xceed's ZippedFile: a file inside a zip file, read and written through the zip file.
using System;
using System.IO;
using System.Linq;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public class ZippedFile : AbstractFile
    {
        private readonly AbstractFile zipFile;
        private readonly string entryName;

        /// <param name="name">The file's path in the archive ('/' or the system's separator between folders).</param>
        public ZippedFile(AbstractFile zipFile, string name)
        {
            this.zipFile = zipFile;
            this.entryName = name.Replace('\\', '/').TrimStart('/');
        }

        public override bool Exists => this.zipFile.Exists && ZipArchive.Entries(this.zipFile).Any(entry => entry.FileName == this.entryName);

        public override string FullName => this.zipFile.FullName + "/" + this.entryName;

        public override long Size => ZipArchive.Entries(this.zipFile).First(entry => entry.FileName == this.entryName).UncompressedSize;

        public override DateTime LastWriteDateTime => ZipArchive.Entries(this.zipFile).First(entry => entry.FileName == this.entryName).LastModified;

        public override AbstractFolder RootFolder => new ZipArchive(this.zipFile);

        public override Stream OpenRead()
        {
            return new MemoryStream(ZipArchive.Extract(this.zipFile, this.entryName), false);
        }

        /// <summary>What is written goes into the zip file when the stream is closed.</summary>
        public override Stream CreateWrite()
        {
            return new WrittenContentStream(content => ZipArchive.Update(this.zipFile, zip => zip.UpdateEntry(this.entryName, content)));
        }
    }
}
