using System;
using System.IO;
using System.Threading;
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

        /// <summary>
        /// Reads the file into memory through the open connection of the channel and address (the
        /// transfer's own, or the one opened for the parameters after it was closed); null when
        /// there is none, the read fails or does not end within the timeout (none when 0).
        /// </summary>
        public AbstractFile ReadFileFromServer(string filePath, string fileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            var connection = CommunicationHelper.GetActiveConnection(ChannelId, Ip);
            var fileAdapter = connection?.Channel?.CommunicationAdapter?.GetDeviceFileServicesAdapter(connection);
            if (fileAdapter == null)
            {
                return null;
            }

            var read = fileAdapter.ReadFile(connection, filePath + "/" + fileName, null);
            if (!(timeout > 0 ? read.Wait(timeout) : read.Wait(Timeout.Infinite)) || read.Result.HasError)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12, $"Read of {filePath}/{fileName} failed: {(read.IsCompleted ? read.Result.ErrorObject : "timeout")}", -420, true);
                return null;
            }

            var memoryFile = new MemoryFile();
            using (var stream = memoryFile.CreateWrite())
            {
                stream.Write(read.Result.ResultObject, 0, read.Result.ResultObject.Length);
            }

            return memoryFile;
        }
    }
}
