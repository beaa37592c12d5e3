// Stand-in for Xceed's ZippedFolder: a folder inside a zip file.
using System.Collections.Generic;
using System.Linq;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public class ZippedFolder : AbstractFolder
    {
        /// <param name="path">The folder's path in the archive, ending with '/'; empty for the root.</param>
        internal ZippedFolder(AbstractFile zipFile, string path)
        {
            this.ZipFile = zipFile;
            this.Path = path;
        }

        /// <summary>The zip file and the folder's path in it: "/data/project.zip/" + path.</summary>
        public override string FullName => this.ZipFile.FullName + "/" + this.Path;

        public override bool IsRoot => false;

        internal AbstractFile ZipFile { get; }

        internal string Path { get; }

        public override AbstractFolder[] GetFolders(bool recursive, NameFilter filter)
        {
            // Folders are those named by directory entries and those the paths of other entries pass through.
            var folders = new SortedSet<string>();
            foreach (Ionic.Zip.ZipEntry entry in ZipArchive.Entries(this.ZipFile).Where(this.Holds))
            {
                string[] parts = entry.FileName.Substring(this.Path.Length).TrimEnd('/').Split('/');
                int depth = entry.IsDirectory ? parts.Length : parts.Length - 1;
                for (int level = 1; level <= (recursive ? depth : System.Math.Min(depth, 1)); level++)
                {
                    if (filter == null || filter.IsMatch(parts[level - 1]))
                    {
                        folders.Add(this.Path + string.Join("/", parts, 0, level) + "/");
                    }
                }
            }

            return folders.Select(path => (AbstractFolder)new ZippedFolder(this.ZipFile, path)).ToArray();
        }

        public override AbstractFile[] GetFiles(bool recursive)
        {
            return ZipArchive.Entries(this.ZipFile)
                .Where(entry => !entry.IsDirectory && this.Holds(entry) && (recursive || entry.FileName.IndexOf('/', this.Path.Length) < 0))
                .Select(entry => (AbstractFile)new ZippedFile(this.ZipFile, entry.FileName))
                .ToArray();
        }

        private bool Holds(Ionic.Zip.ZipEntry entry)
        {
            return entry.FileName.StartsWith(this.Path, System.StringComparison.Ordinal) && entry.FileName.Length > this.Path.Length;
        }
    }
}
