using System;
using System.IO;
using Xceed.FileSystem;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// File transfer to a device's FTP server, by the FTP requests of <see cref="CommunicationHelper"/>;
    /// each request logs in anew, so nothing stays open between them.
    /// </summary>
    public class ServerDownloadFtp : IServerDownload
    {
        private Uri server;
        private string user;
        private string password;

        public string DownloadCommunication => "FTP";

        /// <summary>True when the server lists its root for the user (port 0: FTP's own).</summary>
        public bool ConnectServer(string ipAddress, int port, string user, object authenticationObject, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            this.server = new UriBuilder(Uri.UriSchemeFtp, ipAddress, port > 0 ? port : -1).Uri;
            this.user = user;
            this.password = (authenticationObject as Engineering.Firmware.Contracts.Strategies.IAuthenticationObject)?.Password;
            return CommunicationHelper.CheckFtpConnection(this.server, this.user, this.password, timeout, oldStyleLogFile);
        }

        public void DisconnectServer()
        {
        }

        /// <summary>False: folders on an FTP server are not erased.</summary>
        public bool EraseFolder(string targetDir, string folderPath, int timeout, bool recursive) => false;

        public AbstractFile ReadFileFromServer(string filePath, string fileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            FtpResult result = CommunicationHelper.ReadBinaryFileOnFtpServer(this.FileUri(filePath, fileName), this.user, this.password);
            if (result == null || !result.Success)
            {
                return null;
            }

            var file = new MemoryFile();
            using (Stream stream = file.CreateWrite())
            {
                stream.Write(result.DataBuffer, 0, result.DataBuffer.Length);
            }

            return file;
        }

        /// <summary>Writes the data as targetDir/targetFileName (the archive's folders are not made on the server).</summary>
        public bool WriteMemoryDataToServer(Stream memory, string targetDir, string relativeTargetPath, string targetFileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            var data = new MemoryStream();
            memory.Position = 0;
            memory.CopyTo(data);
            return CommunicationHelper.WriteDatatoFtpServer(this.FileUri(targetDir, targetFileName), data.ToArray(), this.user, this.password, timeout, oldStyleLogFile);
        }

        public bool WriteFileToServer(string targetDir, string filePath, int timeout, OldStyleLogFile oldStyleLogFile) =>
            CommunicationHelper.WriteFiletoFtpServer(this.FileUri(targetDir, Path.GetFileName(filePath)), filePath, this.user, this.password, timeout, oldStyleLogFile);

        /// <summary>True: CommunicationHelper reports an FTP write in percent.</summary>
        public bool UsePercentageProgress => true;

        public EventHandler<int> PercentageProgress { get; set; }

        public EventHandler<long> IncrementProgress { get; set; }

        public int ConnectTimeout { get; }

        public int ReadTimeout { get; }

        public int WriteTimeout { get; }

        private Uri FileUri(string directory, string fileName) => new Uri(this.server, (directory ?? string.Empty).Trim('/') + "/" + fileName);
    }
}
