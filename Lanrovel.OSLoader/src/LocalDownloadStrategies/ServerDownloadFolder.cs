/*
 * Carries firmware files to a folder instead of a server: ConnectServer stores the given address
 * as the root folder, and every later call maps its directory, subfolder and file name below that
 * root through PathOf. Writes create any missing folders and copy a stream from its start, turning
 * IO and access errors into a log line and false; reads return a disk file only when one exists.
 * ConnectServer must run first, as PathOf combines with the stored root.
 */
using System;
using System.IO;
using Xceed.FileSystem;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>File transfer to a folder, the root of a removable data medium the device loads its firmware from.</summary>
    public class ServerDownloadFolder : IServerDownload
    {
        private string root;

        public string DownloadCommunication => "RemovableDataMedia";

        /// <summary>True when the folder (given as the address) exists.</summary>
        public bool ConnectServer(string ipAddress, int port, string user, object authenticationObject, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // Stored before the existence check, so a false result still leaves this path as the
            // root.
            this.root = ipAddress;
            return Directory.Exists(this.root);
        }

        public void DisconnectServer()
        {
        }

        public bool EraseFolder(string targetDir, string folderPath, int timeout, bool recursive)
        {
            string folder = this.PathOf(targetDir, folderPath, string.Empty);
            // A missing folder gives false; with recursive false, Directory.Delete throws on a
            // folder that still has entries.
            if (!Directory.Exists(folder))
            {
                return false;
            }

            Directory.Delete(folder, recursive);
            return true;
        }

        public AbstractFile ReadFileFromServer(string filePath, string fileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            var file = new DiskFile(this.PathOf(filePath, string.Empty, fileName));
            return file.Exists ? file : null;
        }

        /// <summary>Writes the data as targetDir/relativeTargetPath/targetFileName below the folder, making the folders.</summary>
        public bool WriteMemoryDataToServer(Stream memory, string targetDir, string relativeTargetPath, string targetFileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            string file = this.PathOf(targetDir, relativeTargetPath, targetFileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (FileStream target = File.Create(file))
                {
                    // Rewinds first, so a stream that was already read or written still copies in
                    // full.
                    memory.Position = 0;
                    memory.CopyTo(target);
                }

                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12, $"Exception: {e.Message}", -420, true);
                return false;
            }
        }

        public bool WriteFileToServer(string targetDir, string filePath, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            using (FileStream file = File.OpenRead(filePath))
            {
                return this.WriteMemoryDataToServer(file, targetDir, string.Empty, Path.GetFileName(filePath), timeout, oldStyleLogFile);
            }
        }

        public bool UsePercentageProgress => false;

        public EventHandler<int> PercentageProgress { get; set; }

        public EventHandler<long> IncrementProgress { get; set; }

        public int ConnectTimeout { get; }

        public int ReadTimeout { get; }

        public int WriteTimeout { get; }

        /// <summary>
        /// Leading slashes are trimmed because Path.Combine drops everything before a rooted part;
        /// e.g. root E:\, directory /fw, no folder and file a.bin give E:\fw\a.bin.
        /// </summary>
        private string PathOf(string directory, string folder, string fileName) =>
            Path.Combine(this.root, (directory ?? string.Empty).TrimStart('/'), (folder ?? string.Empty).TrimStart('/'), fileName);
    }
}
