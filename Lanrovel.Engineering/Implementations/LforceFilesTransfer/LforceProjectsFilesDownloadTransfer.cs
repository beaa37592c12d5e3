/*
 * Runs one project files download for a device on top of the base device download transfer.
 * Download stores the message handler first, so the Notify methods that the strategy calls back
 * through this object have somewhere to report. FTP, or a strategy that communicates via SSLC,
 * hands the whole job to the strategy. Otherwise each archive file is read into memory and either
 * copied under the local path or written through the base transfer's WriteFile.
 */
using System.Globalization;
using System.IO;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Strategies;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.SystemFacade;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Model.Device;
using Xceed.FileSystem;

namespace Lanrovel.Implementations.LforceFilesTransfer
{
    /// <summary>
    /// Downloads project files: by the device's download strategy, which serves FTP and its own way to
    /// the device; through the bus server (the file services of the device's connection), into the
    /// folder "/Application&lt;number&gt;"; or into a local folder. The files keep their paths in the archive.
    /// </summary>
    internal sealed class LforceProjectsFilesDownloadTransfer : DeviceDownloadTransfer, ILforceProjectsFilesDownloadTransfer, ILforceProjectsFilesTransferNotification
    {
        private readonly ILforceFilesDownload strategy;
        /// <summary>
        /// Set only when Download starts; the Notify methods rely on it.
        /// </summary>
        private ITransferMessageHandler messageHandler;

        public LforceProjectsFilesDownloadTransfer(IDevice device, ILforceFilesDownload strategy)
            : base(device)
        {
            this.strategy = strategy;
        }

        public IApplicationDataFile ApplicationData { get; set; }

        public ILforceProjectsFilesDownloadParameter Parameter { get; set; }

        public override void Abort()
        {
            // Aborts the base transfer, whose Aborted flag the per-file loop checks, and the
            // strategy's own download.
            base.Abort();
            this.strategy.Abort();
        }

        public void NotifyProgress(int current, int maximum, string text)
        {
            this.messageHandler.NotifyProgress(this, current, maximum, text);
        }

        public void NotifyError(string error)
        {
            this.messageHandler.NotifyError(this, error);
        }

        public void NotifyMessage(string message, bool isWarning)
        {
            this.messageHandler.NotifyMessage(this, message, isWarning);
        }

        protected override bool Download(ITransferMessageHandler messageHandler)
        {
            this.messageHandler = messageHandler;
            NonBusServerCommunication communication = this.Parameter.DownloadCommunication;
            // The strategy's communication type takes precedence: a strategy via SSLC always
            // downloads by itself, whatever the parameter asks for.
            if (this.strategy.TypeOfDownloadCommunication == NonBusServerCommunication.ViaSslc || communication == NonBusServerCommunication.Ftp)
            {
                return this.strategy.DownloadLforceProjectFiles(this.ApplicationData, this.Parameter, this);
            }

            foreach (AbstractFile file in this.ApplicationData.ApplicationDataAbstractFiles)
            {
                // Checked before each file, so an abort stops between files, not within one.
                if (this.Aborted)
                {
                    return false;
                }

                // The path relative to the archive's root folder is the part of the full name
                // after the root's full name; a file without a root folder uses just its name.
                string path = file.RootFolder == null ? file.Name : file.FullName.Substring(file.RootFolder.FullName.Length);
                // The first file that fails ends the download with false; files already written
                // stay.
                if (!(communication == NonBusServerCommunication.Local ? this.Copy(file, path) : this.WriteFile(messageHandler, this.ApplicationFolder + path, Content(file))))
                {
                    return false;
                }
            }

            return true;
        }

        private string ApplicationFolder => string.Format(CultureInfo.InvariantCulture, "/Application{0}/", this.Parameter.ApplicationNumber);

        private static byte[] Content(AbstractFile file)
        {
            // Reads the whole file into memory; both streams are disposed even when copying
            // throws.
            using (var content = new MemoryStream())
            using (Stream source = file.OpenRead())
            {
                source.CopyTo(content);
                return content.ToArray();
            }
        }

        private bool Copy(AbstractFile file, string path)
        {
            string target = Path.Combine(this.Parameter.LocalPath, path);
            this.NotifyProgress(0, 1, string.Format(CultureInfo.InvariantCulture, WritingFile, target));
            // Creates any missing folders of the target first; WriteAllBytes overwrites an
            // existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, Content(file));
            // Always true: failures surface as exceptions from the file system calls.
            return true;
        }
    }
}
