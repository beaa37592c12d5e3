// Stand-in for Xceed's AbstractFolder: a folder of a file system (of a zip archive here).
namespace Xceed.FileSystem
{
    public abstract class AbstractFolder
    {
        /// <summary>The folder's full path, ending with '/'.</summary>
        public abstract string FullName { get; }

        public abstract bool IsRoot { get; }

        /// <summary>The folders in this one (and in those, when recursive) whose name the filter takes.</summary>
        public abstract AbstractFolder[] GetFolders(bool recursive, NameFilter filter);

        /// <summary>The files in this folder (and in its folders, when recursive).</summary>
        public abstract AbstractFile[] GetFiles(bool recursive);
    }
}
