// Stand-in for Xceed's DiskFile: a file on disk.
using System.IO;

namespace Xceed.FileSystem
{
    public class DiskFile : AbstractFile
    {
        private readonly string path;

        public DiskFile(string path)
        {
            this.path = path;
        }

        public override bool Exists => File.Exists(this.path);

        public override string FullName => this.path;

        public override Stream OpenRead()
        {
            return File.OpenRead(this.path);
        }

        public override Stream CreateWrite()
        {
            return File.Create(this.path);
        }
    }
}
