// Stand-in for Xceed's AbstractFile: a file that can be written, read and copied to another file.
using System.IO;

namespace Xceed.FileSystem
{
    public abstract class AbstractFile
    {
        public abstract bool Exists { get; }

        public abstract Stream OpenRead();

        /// <summary>Opens the file for writing from the start; it is created or emptied.</summary>
        public abstract Stream CreateWrite();

        /// <summary>Copies the content to the destination; false for overwrite keeps an existing one.</summary>
        public AbstractFile CopyTo(AbstractFile destination, bool overwrite)
        {
            if (overwrite || !destination.Exists)
            {
                using (Stream source = this.OpenRead())
                using (Stream target = destination.CreateWrite())
                {
                    source.CopyTo(target);
                }
            }

            return destination;
        }
    }
}
