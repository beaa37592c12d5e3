// Stand-in for Xceed's AbstractFile: a file that can be written, read and copied to another file.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    public abstract class AbstractFile
    {
        public abstract bool Exists { get; }

        /// <summary>The file's full path ('/'-separated); its last part is <see cref="Name"/>.</summary>
        public virtual string FullName => string.Empty;

        public string Name => this.FullName.Substring(this.FullName.LastIndexOf('/') + 1);

        /// <summary>The length of the content in bytes.</summary>
        public virtual long Size
        {
            get
            {
                using (Stream content = this.OpenRead())
                {
                    return content.Length;
                }
            }
        }

        public virtual DateTime LastWriteDateTime => DateTime.MinValue;

        /// <summary>The root of the file system that holds the file (the archive of a zipped file); null where it has none.</summary>
        public virtual AbstractFolder RootFolder => null;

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

        public override string ToString()
        {
            return this.FullName;
        }
    }
}
