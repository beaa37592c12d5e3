using System;
using System.IO;
using Xceed.FileSystem;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The file transfers of the OPC UA transfer channel.</summary>
    public partial class ServerDownloadOpcUa
    {
        public bool WriteFileToServer(string targetDir, string filePath, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            using (var file = File.OpenRead(filePath))
            {
                return this.WriteMemoryDataToServer(file, targetDir, string.Empty, Path.GetFileName(filePath), timeout, oldStyleLogFile);
            }
        }

        public AbstractFile ReadFileFromServer(string filePath, string fileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            throw new NotImplementedException("Reading files over OPC UA is not written yet.");
        }
    }
}
