using System;
using Xceed.FileSystem;
using System.IO;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.OpcUaClient.Errors;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;


namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    // ***********************************************************************
    // *** Example of an OPC UA based low level file transfer              ***
    // ***********************************************************************
    public partial class ServerDownloadOpcUa : IServerDownload
    {
        /// <summary>
        /// Set only by a successful ConnectServer; every file operation returns false while it is
        /// null.
        /// </summary>
        IDeviceFileServicesAdapter FileAdapter { get; set; }

        IConnection Connection { get; set; }

        string Ip { get; set; }

        public ServerDownloadOpcUa(string channelId)
        {
            ChannelId = channelId;
        }

        /// <summary>
        /// Returns the download channel, e.g., OPCUA
        /// </summary>
        public string DownloadCommunication { get { return "OPCUA"; } }

        string ChannelId { get; }

        /// <summary>
        /// Connects the server
        /// </summary>
        public bool ConnectServer(string ipAddress, int port, string user, object authenticationObject,
            int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // Stored before connecting so DisconnectServer can close the same channel and address
            // even if this attempt fails.
            Ip = ipAddress;

            // An already open connection for this channel and address is reused; a new one is
            // opened only when none exists.
            var connection = CommunicationHelper.GetActiveConnection(ChannelId, ipAddress);
            if (connection == null)
            {
                OpcUaError opcuaError;
                if (CommunicationHelper.OpenConnection(
                    ChannelId, 
                    ipAddress, 
                    out opcuaError,
                    new Credentials(user, ((IAuthenticationObject)authenticationObject).Password)))
                {
                    // OpenConnection only reports success, so the connection object is looked up
                    // again after opening.
                    connection = CommunicationHelper.GetActiveConnection(ChannelId, ipAddress);
                }
                else if (opcuaError != null)
                {
                    // The error is logged only when OpenConnection supplies one; either way the
                    // method goes on and returns false because no adapter is found.
                    oldStyleLogFile?.WriteLogLineInternalInfo(1, opcuaError.GetErrorMessage());
                }
            }

            var fileAdapter =
                connection?.Channel?.CommunicationAdapter?.GetDeviceFileServicesAdapter(connection);

            // A missing connection, channel, communication adapter or file adapter all end here,
            // leaving the previous Connection and FileAdapter unchanged.
            if (fileAdapter == null)
                return false;

            var isOpen = connection.IsOpen;
            Connection = connection;
            FileAdapter = fileAdapter;
            return true;
        }

        /// <summary>
        /// Closes the connection to the server
        /// </summary>
        public void DisconnectServer()
        {
            
            CommunicationHelper.CloseConnection(ChannelId,Ip, true);
        }

        /// <summary>
        /// Optional: initial erase a folder, e.g., after a firmware update to remove old files from file system
        /// </summary>
        public bool EraseFolder(string targetDir, string folderPath, int timeout, bool recursive)
        {
            if (FileAdapter == null)
                return false;

            // The delete goes to folderPath alone; targetDir and recursive do not take part in
            // this transfer.
            return !FileAdapter.DeleteDirectory(Connection, folderPath).HasError;
        }

        /// <summary>
        /// Write file data from memory to server at indicated location
        /// </summary>
        public bool WriteMemoryDataToServer(Stream memory, string targetDir, string relativeTargetPath,
            string targetFileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            if (FileAdapter == null) return false;

            // Empty or missing data is refused before anything is sent, so no zero-length file is
            // created on the device.
            if (memory == null || memory.Length <= 0L)
                return false;

            var br = new BinaryReader(memory);
            // Rewinds the stream, since the caller may hand it over already read to the end.
            br.BaseStream.Position = 0;

            // The cast limits a transfer to int.MaxValue bytes; a longer stream would give a wrong
            // length.
            var remainBytes = (int)memory.Length;

            var fileData = new byte[remainBytes];

            // read in chunks (packets) from memory stream to batch
            const int chunkSize = 100 * 1024;
            while (remainBytes > 0)
            {
                var toRead = Math.Min(chunkSize, remainBytes); // chunk or remainig bytes
                var dataRead = br.ReadBytes(toRead);
                // The write offset is the count already copied, e.g. with 250 KB total and 150 KB
                // remaining the chunk lands at 100 KB.
                Buffer.BlockCopy(dataRead, 0, fileData, (fileData.Length - remainBytes), dataRead.Length); // copy to file data byte[]
                // Counts down by the requested size, not by the bytes actually returned, so a
                // short read leaves zeros in the buffer instead of looping forever.
                remainBytes -= toRead;
            }

            var transferFilePath = Path.Combine(targetDir, targetFileName);
            oldStyleLogFile?.WriteLogLine(
                99, 8, DateTime.Now, 
                $"Write: {fileData.Length} byte to '{transferFilePath}'");

            // Progress reports from the adapter are forwarded as whole percentages through
            // PercentageProgress.
            var p = new Progress<Percentage>();
            p.ProgressChanged += (sender, percentage) =>
            {
                PercentageProgress?.Invoke(this, percentage.Value);
            };

            return !FileAdapter.WriteFile(Connection, transferFilePath, fileData, p).HasError;
        }

        /// <summary>
        /// True, if the firmware finalization uses percentage progress
        /// </summary>
        public bool UsePercentageProgress { get { return true; } }

        /// <summary>
        /// If 'UseDataLikeInSoft204 is false, this event is triggered for the percentage progress bar
        /// </summary>
        public EventHandler<int> PercentageProgress { get; set; }

        /// <summary>
        /// ununsed
        /// </summary>
        public EventHandler<long> IncrementProgress { get; set; }

        public int ConnectTimeout { get; }

        public int ReadTimeout { get; }

        public int WriteTimeout { get; }

    }
}
