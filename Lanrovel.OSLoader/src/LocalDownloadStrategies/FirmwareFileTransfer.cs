/*
 * Connects a transfer object chosen by the subclass for the kind of connection, then writes the
 * firmware's files to the target directory through it. Connect must come first: it sets the
 * transfer and target directory that Download and Disconnect use. Download writes either the
 * single raw image or each external file, with archives written entry by entry from memory. Each
 * write adds its byte count to the progress, and the first failure sets LastError, logs the file
 * name and stops. A success message is posted only after every file has been written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// A download that puts the firmware's files on the file system of a device or of a data medium
    /// and leaves their installation to the device. The transfer (an <see cref="IServerDownload"/>)
    /// is the kind of connection's; the files are the firmware's single image, or its external files
    /// with the archives' entries one by one.
    /// </summary>
    public abstract class FirmwareFileTransfer : IFirmwareDownload, IFirmwareDownloadTransferConnect, IDisposable
    {
        /// <summary>
        /// Set only by Connect; while it is null, Download fails with OswlNoConnection and
        /// Disconnect does nothing.
        /// </summary>
        private IServerDownload transfer;
        private string targetDir;
        /// <summary>
        /// Running total of bytes written, reset to 0 at the start of each Download.
        /// </summary>
        private uint downloadProgress;
        private IMessageHandler message;

        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        public event NewMessageEventHandler NewMsg;

        public bool UsesBootLoaderCommunication => false;

        /// <summary>Gets the bytes written so far.</summary>
        public uint DownloadProgress
        {
            get => this.downloadProgress;
            private set
            {
                this.downloadProgress = value;
                // The same running total is passed as both arguments of the event.
                this.ProgressChanged?.Invoke(value, value);
            }
        }

        public IMessageHandler Message
        {
            get => this.message;
            private set
            {
                this.message = value;
                this.NewMsg?.Invoke(value);
            }
        }

        /// <summary>
        /// Written only on failure paths and never cleared, so after a later success it still holds
        /// the earlier error.
        /// </summary>
        public int LastError { get; private set; }

        /// <summary>Connects the transfer of the kind of connection to the device or medium; the files go to the path below its root.</summary>
        public IResult<IDictionary<ConnectionResultType, object>> Connect(string communicationType, string ipAddress, string path, string user,
            IAuthenticationObject authenticationObject, ReadOnlyCollection<byte> additionalData)
        {
            this.transfer = this.CreateTransfer(communicationType);
            // A null path becomes the empty string, which is then passed as the target directory
            // of every write.
            this.targetDir = path ?? string.Empty;
            // Without an authentication object the port passed is 0.
            if (!this.transfer.ConnectServer(ipAddress, authenticationObject?.Port ?? 0, user, authenticationObject, this.transfer.ConnectTimeout, FirmwareLoaderStartUp.LogFile))
            {
                this.LastError = (int)FirmwareDownloadError.OswlNoConnection;
                return new Result<IDictionary<ConnectionResultType, object>>(null, FirmwareDownloadError.OswlNoConnection);
            }

            return new Result<IDictionary<ConnectionResultType, object>>(new Dictionary<ConnectionResultType, object>
            {
                { ConnectionResultType.IpAddress, ipAddress },
                { ConnectionResultType.User, user },
            });
        }

        /// <summary>Writes the firmware's files; false at the first that fails its check or its transfer.</summary>
        public bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null)
        {
            // The connection is checked first, so with no transfer the error is OswlNoConnection
            // even when the firmware is also not an IExternalBin.
            if (this.transfer == null || !(firmware is IExternalBin files))
            {
                this.LastError = (int)(this.transfer == null ? FirmwareDownloadError.OswlNoConnection : FirmwareDownloadError.MemoryError);
                return false;
            }

            // The progress range is 0 to the firmware's total data size, cast to uint.
            this.ProgressLimitsChanged?.Invoke(0, (uint)files.TotalDataSize, string.Empty);
            this.DownloadProgress = 0;
            // A raw image takes precedence, and the list of external files is then not written at
            // all.
            if (files.RawFirmwareFile != null)
            {
                // The && means the success message is posted only if the write succeeded; progress
                // grows by the image's length on the local disk.
                return this.Write(this.transfer.WriteFileToServer(this.targetDir, files.RawFirmwareFile, this.transfer.WriteTimeout, FirmwareLoaderStartUp.LogFile),
                    Path.GetFileName(files.RawFirmwareFile), new FileInfo(files.RawFirmwareFile).Length) && this.Done();
            }

            foreach (IExternalBinFile file in files.ListOfExternalFiles)
            {
                // A failed checksum stops the whole download, and files written before it stay on
                // the target.
                if (!file.ChecksumCheck)
                {
                    this.LastError = (int)FirmwareDownloadError.ChecksumError;
                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Checksum error: {0}", file.File.Name), this.LastError);
                    return false;
                }

                if (!file.IsArchive)
                {
                    if (!this.Write(this.transfer.WriteFileToServer(this.targetDir, file.File.FullName, this.transfer.WriteTimeout, FirmwareLoaderStartUp.LogFile), file.File.Name, file.File.Length))
                    {
                        return false;
                    }

                    continue;
                }

                // The archive file itself is never sent; each entry is written under its own
                // archive path below the target directory.
                foreach (IExternalBinArchiveFile entry in file.ArchiveFiles)
                {
                    // Each entry's stream is disposed as soon as its write returns.
                    using (MemoryStream data = entry.MemoryDataStream)
                    {
                        if (!this.Write(this.transfer.WriteMemoryDataToServer(data, this.targetDir, entry.ArchiveFilePath, entry.ArchiveFileName, this.transfer.WriteTimeout, FirmwareLoaderStartUp.LogFile),
                            entry.ArchiveFileName, data.Length))
                        {
                            return false;
                        }
                    }
                }
            }

            // An empty list of external files still ends in success.
            return this.Done();
        }

        public bool Disconnect()
        {
            this.transfer?.DisconnectServer();
            // Returns true whether or not a transfer existed.
            return true;
        }

        public void Dispose() => this.Disconnect();

        /// <summary>The transfer of the kind of connection.</summary>
        protected abstract IServerDownload CreateTransfer(string communicationType);

        /// <summary>
        /// Takes the result of a write that has already run. On failure it sets FileTransfer and
        /// logs the name; on success it adds the length, so files of 1000 and 500 bytes move
        /// progress to 1000, then 1500.
        /// </summary>
        private bool Write(bool written, string name, long length)
        {
            if (!written)
            {
                this.LastError = (int)FirmwareDownloadError.FileTransfer;
                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Error during file transfer: {0}", name), this.LastError);
                return false;
            }

            this.DownloadProgress += (uint)length;
            return true;
        }

        private bool Done()
        {
            // Reports success through Message, which raises NewMsg.
            this.Message = new MessageHandler(35, MessageQualityTypes.Success, FirmwareLoaderInfo.Info_0035, 0);
            return true;
        }
    }
}
