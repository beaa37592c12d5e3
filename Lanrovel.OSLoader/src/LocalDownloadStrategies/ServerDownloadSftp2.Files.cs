/*
 * Copies a local file into targetDir by opening it and handing the stream, with its own name and
 * no subfolder, to WriteMemoryDataToServer; the stream closes when that returns.
 */
using System.IO;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The file transfers of the SFTP transfer channel.</summary>
    public partial class ServerDownloadSftp2
    {
        public bool WriteFileToServer(string targetDir, string filePath, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            using (var file = File.OpenRead(filePath))
            {
                return this.WriteMemoryDataToServer(file, targetDir, string.Empty, Path.GetFileName(filePath), timeout, oldStyleLogFile);
            }
        }
    }
}
