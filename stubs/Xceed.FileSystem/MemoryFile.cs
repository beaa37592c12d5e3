// Stand-in for Xceed's MemoryFile: a file held in memory.
using System.IO;

namespace Xceed.FileSystem
{
    public class MemoryFile : AbstractFile
    {
        private byte[] content;

        public override bool Exists => this.content != null;

        public override Stream OpenRead()
        {
            return new MemoryStream(this.content ?? throw new FileNotFoundException("The memory file has not been written."), false);
        }

        public override Stream CreateWrite()
        {
            return new WrittenContentStream(content => this.content = content);
        }
    }
}
