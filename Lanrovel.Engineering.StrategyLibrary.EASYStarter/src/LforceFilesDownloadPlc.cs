/*
 * Uploads exported project folders from an application data archive to a controller over FTP, and
 * can first zip the server's current copy. DownloadLforceProjectFiles runs the same sequence for
 * the PlcDesignerExport folder and then for the VisiWinNetExport folder. It lists the server
 * folder recursively with TraverseFileSystem, optionally copies that listing into an encrypted
 * backup zip, creates the server directories it needs and writes each local file to its mapped
 * URI; only the PlcDesignerExport section deletes old server files first. Static helpers translate
 * between local archive paths, server URIs and zip entry names. Abort sets a flag that each of the
 * method's loops checks, and ftpHandler is rebuilt on each call and shared with
 * TraverseFileSystem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Strategies;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.SystemFacade;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Strategies;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.SystemFacade;
using Lanrovel.Engineering.StrategyLibrary.Common;
using Lanrovel.Model.Device;
using Xceed.FileSystem;
using Xceed.Zip;
using Lanrovel.Engineering.Strings;

namespace Lanrovel.Engineering.StrategyLibrary.EASYStarter.Downloads
{
    /// <summary>
    /// Reports FTP as its only transfer method and answers the device capability questions with
    /// fixed values.
    /// </summary>
    [StrategyComponent]
    public class LforceFilesDownloadPlc : ILforceFilesDownload, IDeviceStrategy
    {
        /// <summary>
        /// Each member's numeric value (Download 0, BackUp 1, Delete 2) is written into the
        /// progress key "NotifyProgress_{type}_{uri}", so reordering the members changes the keys
        /// that notification receivers get.
        /// </summary>
        private enum ProgressType
        {
            Download,
            BackUp,
            Delete
        }

        /// <summary>
        /// Pairs a local archive entry with its byte size and the absolute FTP address it will be
        /// written to; only GetApplicationData builds these.
        /// </summary>
        private class ApplicationDataStruct
        {
            public AbstractFile File { get; set; }
            public int Size { get; set; }
            /// <summary>
            /// The getter is private, so other code reads the target only through Uri, as a parsed
            /// address.
            /// </summary>
            public string Name { private get; set; }
            /// <summary>
            /// Parses Name as an absolute URI and returns null for an empty name or a
            /// UriFormatException; the upload loops skip entries whose Uri is null.
            /// </summary>
            public Uri Uri
            {
                get
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(Name))
                        {
                            return new Uri(Name);
                        }
                    }
                    catch (UriFormatException)
                    {
                        return null;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Resource text used as the encryption password for the backup zips this class writes.
        /// </summary>
        private readonly string OldPassword = Text.LoaderFileOld;

        /// <summary>
        /// Rebuilt at the start of each DownloadLforceProjectFiles call from the parameter's user
        /// and authentication, and used by TraverseFileSystem, which must therefore run only after
        /// that assignment.
        /// </summary>
        private FtpHandler ftpHandler;

        /// <summary>
        /// Top-level folder names shared by the local archive and the backup zip; FolderExists,
        /// GetFtpComponentName and GetFtpComponentDirectory look for them in local paths.
        /// </summary>
        private const string PlcDesignerFolder = "PlcDesignerExport";
        private const string VisiWinNetFolder = "VisiWinNetExport";
        /// <summary>
        /// Per-folder descriptor that goes into the backup zip but is never uploaded to the
        /// controller.
        /// </summary>
        private const string ExportFolderContent = "ExportFolderContent.xml";
        /// <summary>
        /// ShouldBeDeleted keeps server files that sit under a path segment with this name.
        /// </summary>
        private const string InternalFolder = ".internal";

        /// <summary>
        /// Set only by Abort and checked before and inside each loop of DownloadLforceProjectFiles.
        /// Nothing in this class sets it back to false, so after one abort every later call also
        /// ends at an abort check with a "User abort" error.
        /// </summary>
        private bool abort;

        public IDevice Device { get; set; }
        /// <summary>
        /// Always true: this strategy offers project file downloads.
        /// </summary>
        public bool HasLforceProjectFilesDownload { get { return true; } }

        /// <summary>
        /// Returns false without a notification when the transfer is not FTP or the archive has no
        /// file list. Returns false with an error on abort, on an invalid target URI, when backup
        /// setup fails or when a file write fails, and true otherwise. Failed deletes and failed
        /// directory creation are only reported and do not stop the run.
        /// </summary>
        public bool DownloadLforceProjectFiles(IApplicationDataFile applicationDataFile,
            ILforceProjectsFilesDownloadParameter parameter,
            ILforceProjectsFilesTransferNotification notification)
        {
            if (parameter.DownloadCommunication != NonBusServerCommunication.Ftp)
            {
                return false;
            }

            // Built only when a backup is requested; both backup blocks then require a non-empty
            // FileName and fail the call otherwise.
            BackupFile backupFile = null;
            if (parameter.BackUp)
            {
                backupFile = new BackupFile();
            }

            // The authentication setting reaches the FTP handler only in its string form.
            var security = Convert.ToString(parameter.Authentication);
            ftpHandler = new FtpHandler(parameter.User, security);

            var ftpUri = string.Format(CultureInfo.InvariantCulture, "ftp://{0}", parameter.Ip);

            // Each value is the server path of one export and is resolved against the base address
            // by Uri.TryCreate below; an empty value skips that whole section.
            var plcDesignerData = ApplicationDataType.GetSingleApplicationDataIndexValue(applicationDataFile, ApplicationDataIndex.Ida_PlcDesignerExportFolder);
            var visiWinNetData = ApplicationDataType.GetSingleApplicationDataIndexValue(applicationDataFile, ApplicationDataIndex.Ida_VisiWinNetExportFolder);

            // Both sections enumerate ApplicationDataAbstractFiles, so a null file list ends the
            // call with false.
            if (applicationDataFile == null ||
                applicationDataFile.ApplicationDataAbstractFiles == null)
            {
                return false;
            }

            if (abort)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                return false;
            }
            // Folder = PlcDesignerExport
            if (!string.IsNullOrEmpty(plcDesignerData) &&
                FolderExists(applicationDataFile.ApplicationDataAbstractFiles, PlcDesignerFolder))
            {
                Uri uri;
                if (!Uri.TryCreate(new Uri(ftpUri), plcDesignerData, out uri))
                {
                    notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Uri not valid: '{0}'", ftpUri));
                    return false;
                }

                // Snapshot of everything currently under the server folder, keyed by full URI. The
                // backup and delete passes both read it, so both see the server before any upload.
                // If listing fails, the map stays partly filled or empty, and the run goes on with
                // that much less to back up or delete.
                var applicationDataUri = new Dictionary<Uri, FileStruct>();
                TraverseFileSystem(uri, applicationDataUri);

                // Step counter for backup progress out of applicationDataUri.Count; it restarts at
                // 1 for the delete pass.
                var progress = 1;
                if (parameter.BackUp)     // Backup on download
                {
                    if (backupFile == null || String.IsNullOrEmpty(backupFile.FileName))
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Backup file could not be created"));
                        return false;
                    }

                    var bakFile = new DiskFile(backupFile.FileName);
                    ZipArchive archive;
                    try
                    {
                        // Any exception while opening the zip ends the call before anything on the
                        // server has been changed.
                        archive = new ZipArchive(bakFile) { DefaultEncryptionPassword = OldPassword };
                    }
                    catch (Exception)
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Backup archive could not be created '{0}'", bakFile));
                        return false;
                    }
                    archive.CreateFolder(PlcDesignerFolder);  // Folder = PlcDesignerExport

                    // create folderContent.xml
                    var folderContentData = BackupFile.GetContent(parameter.BackUpData, plcDesignerData);
                    // The descriptor bytes come from parameter.BackUpData for this server path;
                    // when there are none, the zip gets no ExportFolderContent.xml for this
                    // folder.
                    if (folderContentData != null)
                    {
                        var zFileFolderContent = new ZippedFile(bakFile, Path.Combine(PlcDesignerFolder, ExportFolderContent));
                        var stream = zFileFolderContent.CreateWrite();
                        stream.Write(folderContentData.ToArray(), 0, folderContentData.Count);
                        stream.Close();
                    }

                    // Directory entries become zip folders and advance the counter without a
                    // progress message. Files are read whole from the server and stored under
                    // their mapped zip name. A file whose zip name is empty (its path after the
                    // server folder starts with .internal) is skipped and does not advance the
                    // counter.
                    foreach (var fileLocation in applicationDataUri)
                    {
                        if (abort)
                        {
                            notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                            return false;
                        }
                        if (fileLocation.Value.IsDirectory)
                        {
                            var zFileName = GetZipComponentName(fileLocation.Key.AbsoluteUri, plcDesignerData, PlcDesignerFolder);
                            if (!string.IsNullOrEmpty(zFileName))
                            {
                                archive.CreateFolder(zFileName);
                            }
                        }
                        else
                        {
                            var progressMaxData = string.Format(CultureInfo.InvariantCulture, "NotifyProgress_{0}_{1}", (uint)ProgressType.BackUp, fileLocation.Key.AbsoluteUri);
                            notification.NotifyProgress(progress, applicationDataUri.Count, progressMaxData);
                            var zFileName = GetZipComponentName(fileLocation.Key.AbsoluteUri, plcDesignerData, PlcDesignerFolder);
                            if (string.IsNullOrEmpty(zFileName))
                            {
                                continue;
                            }
                            // The whole server file is held in memory before it is written into
                            // the zip.
                            var data = ftpHandler.ReadFileOnServer(fileLocation.Key);
                            var zFile = new ZippedFile(bakFile, zFileName);
                            var stream = zFile.CreateWrite();
                            stream.Write(data.ToArray(), 0, data.Count);
                            stream.Close();
                        }
                        progress++;
                    }
                }

                // The delete pass reports every listed entry, including directories and kept
                // files, so its progress always runs from 1 to applicationDataUri.Count.
                progress = 1;
                // Delete operation
                foreach (var fileLocationData in applicationDataUri)
                {
                    if (abort)
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                        return false;
                    }
                    var progressMaxData = string.Format(CultureInfo.InvariantCulture, "NotifyProgress_{0}_{1}", (uint)ProgressType.Delete, fileLocationData.Key.AbsoluteUri);
                    notification.NotifyProgress(progress, applicationDataUri.Count, progressMaxData);

                    // Only files outside any .internal segment are deleted, and directories stay
                    // on the server. A failed delete is reported and the loop goes on to the next
                    // entry.
                    if (ShouldBeDeleted(fileLocationData) && !ftpHandler.DeleteFileOnServer(fileLocationData.Key))
                    {
                        // Should not be deleted could be in use, error handling in class.
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "File: '{0}' could not be deleted", fileLocationData.Key.AbsoluteUri));
                    }
                    progress++;
                }

                // Local files under PlcDesignerExport, each mapped to an absolute target below the
                // resolved server folder URI.
                var appData = GetApplicationData(applicationDataFile.ApplicationDataAbstractFiles, uri.AbsoluteUri, PlcDesignerFolder);
                // Having nothing to upload ends the call early only when no VisiWinNet path is
                // set; otherwise control falls through to the VisiWinNetExport section.
                if (appData.Count == 0 && string.IsNullOrEmpty(visiWinNetData))
                {
                    return true;
                }
                // Sum of local file sizes in bytes, used as the maximum for byte-based upload
                // progress.
                var totalSize = GetTotalSize(appData);

                // Create directory structure on the server
                var dirs = GetDirectories(applicationDataFile.ApplicationDataAbstractFiles, uri.AbsoluteUri, PlcDesignerFolder);
                // Directories are created only when there are files to upload.
                // CheckIfFtpFolderIsMissing avoids recreating existing folders, and a failed
                // creation is reported without stopping the run.
                if (dirs.Count > 0 && appData.Count > 0)
                {
                    foreach (var dir in dirs)
                    {
                        if (abort)
                        {
                            notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                            return false;
                        }
                        var ftpFolder = new Uri(dir);
                        if (ftpHandler.CheckIfFtpFolderIsMissing(ftpFolder) && !ftpHandler.CreateDirectory(ftpFolder))
                        {
                            notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Directory: '{0}' could not be created", ftpFolder.AbsoluteUri));
                        }
                    }
                }

                // Running byte total, so progress is reported in bytes: files of 300 and 700 bytes
                // report 300/1000 and then 1000/1000.
                var downLoadProcessedData = 0;
                foreach (var applicationData in appData)
                {
                    if (abort)
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                        return false;
                    }
                    // Entries without a valid target URI and zero-size files are not written in
                    // this section.
                    if (applicationData.Uri == null || applicationData.Size == 0)
                    {
                        continue;
                    }
                    // The buffer is sized from the archive's reported size, and the loop reads
                    // until the buffer is full or Read returns 0, so a shorter stream leaves
                    // trailing zero bytes.
                    var data = new byte[applicationData.Size];
                    var stream = applicationData.File.OpenRead();
                    var readBytes = 0;
                    int count;
                    while (readBytes < data.Length && (count = stream.Read(data, readBytes, data.Length - readBytes)) > 0)
                    {
                        readBytes += count;
                    }
                    stream.Close();

                    // A failed write ends the whole download with false; files already written
                    // stay on the server.
                    if (!ftpHandler.WriteDataToFtpServer(applicationData.Uri, data))
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "File: '{0}' could not be written", applicationData.Uri.AbsoluteUri));
                        return false;
                    }
                    downLoadProcessedData += applicationData.Size;
                    var progressMaxData = string.Format(CultureInfo.InvariantCulture, "NotifyProgress_{0}_{1}", (uint)ProgressType.Download, applicationData.Uri.AbsoluteUri);
                    notification.NotifyProgress(downLoadProcessedData, totalSize, progressMaxData);
                }
            }

            // Catches an abort raised after the PlcDesignerExport section has finished its loops,
            // before the next section starts.
            if (abort)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                return false;
            }

            // Folder = VisiWinNetExport
            if (!string.IsNullOrEmpty(visiWinNetData) &&
                FolderExists(applicationDataFile.ApplicationDataAbstractFiles, VisiWinNetFolder))
            {
                // Same resolution as the first section, using the VisiWinNet server path.
                Uri uri;
                if (!Uri.TryCreate(new Uri(ftpUri), visiWinNetData, out uri))
                {
                    notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Uri not valid: '{0}'", ftpUri));
                    return false;
                }

                // In this section the listing feeds only the backup; no server files are deleted
                // before upload.
                var applicationDataUri = new Dictionary<Uri, FileStruct>();
                TraverseFileSystem(uri, applicationDataUri);
                var progress = 1;
                if (parameter.BackUp)     // Backup on download
                {
                    if (backupFile == null || String.IsNullOrEmpty(backupFile.FileName))
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Backup file could not be created"));
                        return false;
                    }

                    // Uses the same backup file name as the PlcDesignerExport section, so when
                    // both sections back up, both write their folders to one file.
                    var bakFile = new DiskFile(backupFile.FileName);
                    ZipArchive archive;
                    try
                    {
                        // An exception here ends the call with false, though the PlcDesignerExport
                        // files may already be on the server.
                        archive = new ZipArchive(bakFile) { DefaultEncryptionPassword = OldPassword };
                    }
                    catch (Exception)
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Backup archive could not be created '{0}'", bakFile));
                        return false;
                    }
                    archive.CreateFolder(VisiWinNetFolder);  // Folder = VisiWinNetExport

                    // create folderContent.xml
                    var folderContentData = BackupFile.GetContent(parameter.BackUpData, visiWinNetData);
                    if (folderContentData != null)
                    {
                        var zFileFolderContent = new ZippedFile(bakFile, Path.Combine(VisiWinNetFolder, ExportFolderContent));
                        var stream = zFileFolderContent.CreateWrite();
                        stream.Write(folderContentData.ToArray(), 0, folderContentData.Count);
                        stream.Close();
                    }

                    // Same mapping and counting rules as the PlcDesignerExport backup loop, with
                    // the VisiWinNet path and folder.
                    foreach (var fileLocation in applicationDataUri)
                    {
                        if (abort)
                        {
                            notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                            return false;
                        }
                        if (fileLocation.Value.IsDirectory)
                        {
                            var zFileName = GetZipComponentName(fileLocation.Key.AbsoluteUri, visiWinNetData, VisiWinNetFolder);
                            if (!string.IsNullOrEmpty(zFileName))
                            {
                                archive.CreateFolder(zFileName);
                            }
                        }
                        else
                        {
                            var progressMaxData = string.Format(CultureInfo.InvariantCulture, "NotifyProgress_{0}_{1}", (uint)ProgressType.BackUp, fileLocation.Key.AbsoluteUri);
                            notification.NotifyProgress(progress, applicationDataUri.Count, progressMaxData);
                            var zFileName = GetZipComponentName(fileLocation.Key.AbsoluteUri, visiWinNetData, VisiWinNetFolder);
                            if (string.IsNullOrEmpty(zFileName))
                            {
                                continue;
                            }
                            var data = ftpHandler.ReadFileOnServer(fileLocation.Key);
                            var zFile = new ZippedFile(bakFile, zFileName);
                            var stream = zFile.CreateWrite();
                            stream.Write(data.ToArray(), 0, data.Count);
                            stream.Close();
                        }
                        progress++;
                    }
                }

                // With nothing to upload for VisiWinNetExport, the call ends successfully.
                var appData = GetApplicationData(applicationDataFile.ApplicationDataAbstractFiles, uri.AbsoluteUri, VisiWinNetFolder);
                if (appData.Count == 0)
                {
                    return true;
                }
                var totalSize = GetTotalSize(appData);

                // Create directory structure on the server
                var dirs = GetDirectories(applicationDataFile.ApplicationDataAbstractFiles, uri.AbsoluteUri, VisiWinNetFolder);
                // appData is known to be non-empty here, so only the directory count is tested.
                if (dirs.Count > 0)
                {
                    foreach (var dir in dirs)
                    {
                        if (abort)
                        {
                            notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                            return false;
                        }
                        var ftpFolder = new Uri(dir);
                        if (ftpHandler.CheckIfFtpFolderIsMissing(ftpFolder) && !ftpHandler.CreateDirectory(ftpFolder))
                        {
                            notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Directory: '{0}' could not be created", ftpFolder.AbsoluteUri));
                        }
                    }
                }

                var downLoadProcessedData = 0;
                foreach (var applicationData in appData)
                {
                    if (abort)
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                        return false;
                    }
                    // Only a null target URI is skipped here; a zero-size file is still written,
                    // as an empty byte array.
                    if (applicationData.Uri == null)
                    {
                        continue;
                    }
                    var data = new byte[applicationData.Size];
                    var stream = applicationData.File.OpenRead();
                    var readBytes = 0;
                    int count;
                    while (readBytes < data.Length && (count = stream.Read(data, readBytes, data.Length - readBytes)) > 0)
                    {
                        readBytes += count;
                    }
                    stream.Close();

                    // As in the first section, a failed write stops the call and leaves earlier
                    // writes in place.
                    if (!ftpHandler.WriteDataToFtpServer(applicationData.Uri, data))
                    {
                        notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "File: '{0}' could not be written", applicationData.Uri.AbsoluteUri));
                        return false;
                    }
                    downLoadProcessedData += applicationData.Size;
                    var progressMaxData = string.Format(CultureInfo.InvariantCulture, "NotifyProgress_{0}_{1}", (uint)ProgressType.Download, applicationData.Uri.AbsoluteUri);
                    notification.NotifyProgress(downLoadProcessedData, totalSize, progressMaxData);
                }
            }
            // Reached when neither section applies or when every step has completed.
            return true;
        }

        /// <summary>
        /// Only raises the flag; a running download sees it at its next check, so the file read or
        /// write in progress completes first.
        /// </summary>
        public void Abort()
        {
            abort = true;
        }

        /// <summary>
        /// Checks if file or folder should be deleted.
        /// </summary>
        /// <param name="singleUri">Key: File uri to be checked. Value: File information.</param>
        /// <returns>True if the file should be deleted else false. Folders and files in ".internal" should not be deleted</returns>
        static bool ShouldBeDeleted(KeyValuePair<Uri, FileStruct> singleUri)
        {
            // A null key or value counts as not deletable, and so does a directory.
            if (null == singleUri.Key)
            {
                return false;
            }
            if (null == singleUri.Value)
            {
                return false;
            }
            if (singleUri.Value.IsDirectory)
            {
                return false;
            }

            try
            {
                foreach (var segment in singleUri.Key.Segments)
                {
                    if (string.Compare(segment.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        InternalFolder, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while reading the segments also keeps the file.
                return false;
            }
            return true;
        }

        /// <summary>
        /// True as soon as one entry whose RootFolder is a root has exactly one child folder
        /// matching rootFolder through the name filter. Entries whose RootFolder is not a root are
        /// ignored, and an empty sequence gives false.
        /// </summary>
        static bool FolderExists(IEnumerable<AbstractFile> data, string rootFolder)
        {
            foreach (var file in data)
            {
                if (file.RootFolder.IsRoot)
                {
                    var result = file.RootFolder.GetFolders(false, new NameFilter(rootFolder, FilterScope.Folder));
                    if (result != null && result.Length == 1)  // only one folder filter
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// One struct per file that GetFtpComponentName maps to a target, in the order of data;
        /// files outside their root folder or the named root, and ExportFolderContent.xml, are
        /// dropped. Size is file.Size cast to int.
        /// </summary>
        private static IList<ApplicationDataStruct> GetApplicationData(IEnumerable<AbstractFile> data,
            string defaultPath, string root)
        {
            var result = new List<ApplicationDataStruct>();
            foreach (var file in data)
            {
                var name = GetFtpComponentName(file, defaultPath, root);
                if (!string.IsNullOrEmpty(name))
                {
                    var applicationDataStruct = new ApplicationDataStruct()
                    {
                        File = file,
                        Size = (int)file.Size,
                        Name = name
                    };
                    result.Add(applicationDataStruct);
                }
            }
            return result;
        }
        /// <summary>
        /// Distinct directory URIs in first-seen order: two files in the same subfolder yield one
        /// entry, because Contains admits each string once.
        /// </summary>
        private static IList<string> GetDirectories(IEnumerable<AbstractFile> data,
            string defaultPath, string root)
        {
            var result = new List<string>();
            foreach (var file in data)
            {
                var name = GetFtpComponentDirectory(file, defaultPath, root);
                if (!string.IsNullOrEmpty(name) && !result.Contains(name))
                {
                    result.Add(name);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the int sizes; the result is the denominator for upload progress.
        /// </summary>
        private static int GetTotalSize(IEnumerable<ApplicationDataStruct> appData)
        {
            var result = 0;
            foreach (var applicationData in appData)
            {
                result += applicationData.Size;
            }
            return result;
        }

        private static string GetZipComponentName(string uri, string defaultPath, string root)
        {
            var result = string.Empty;

            var name = uri.Split(new[] { defaultPath }, StringSplitOptions.RemoveEmptyEntries);
            if (name.Length == 2)
            {
                var fileName = name[1].TrimStart('/');
                if (!fileName.StartsWith(".internal", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.Combine(root, fileName);
                }
            }
            return result;
        }
        /// <summary>
        /// Maps a local archive file to its absolute upload URI by appending the part of its full
        /// name after the root folder name to defaultPath. Returns empty when the full name does
        /// not contain the RootFolder's name, when splitting on it leaves other than one piece,
        /// when the remainder lacks root, or when the file is ExportFolderContent.xml.
        /// </summary>
        private static string GetFtpComponentName(AbstractFile file, string defaultPath, string root)
        {
            var result = string.Empty;

            // check if the file belongs the root
            if (!file.FullName.Contains(file.RootFolder.FullName))
            {
                return result;
            }

            // Split into several parts
            var name = file.FullName.Split(new string[] { file.RootFolder.FullName }, StringSplitOptions.RemoveEmptyEntries);
            // A single piece is the remainder of the full name outside the root folder's name.
            if (name.Length != 1)
            {
                return result;
            }

            // Check in which directory the files are located
            if (!name[0].Contains(root))
            {
                return result;
            }

            // Split further until the file is reached
            var folder = name[0].Split(new string[] { root }, StringSplitOptions.RemoveEmptyEntries);

            if (name.Length != 1)
            {
                return result;
            }

            // The folderContent.xml should not be downloaded.
            if (string.Compare(file.Name, ExportFolderContent, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return result;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", defaultPath, folder[0]);
        }
        /// <summary>
        /// Follows the same path steps as GetFtpComponentName, then splits on the file's own name
        /// to keep only its folder part, which is appended to defaultPath. Returns empty when that
        /// split leaves other than one non-empty piece. ExportFolderContent.xml is not excluded
        /// here, so its folder is still listed.
        /// </summary>
        private static string GetFtpComponentDirectory(AbstractFile file, string defaultPath, string root)
        {
            var result = string.Empty;

            // check if the file belongs the root
            if (!file.FullName.Contains(file.RootFolder.FullName))
            {
                return result;
            }

            // Split into several parts
            var name = file.FullName.Split(new string[] { file.RootFolder.FullName }, StringSplitOptions.RemoveEmptyEntries);
            if (name.Length != 1)
            {
                return result;
            }

            // Check in which directory the files are located
            if (!name[0].Contains(root))
            {
                return result;
            }

            // Split further until the file is reached
            var folder = name[0].Split(new string[] { root }, StringSplitOptions.RemoveEmptyEntries);

            if (name.Length != 1)
            {
                return result;
            }

            // File must be in the folder
            if (!folder[0].Contains(file.Name))
            {
                return result;
            }

            folder = folder[0].Split(new string[] { file.Name }, StringSplitOptions.RemoveEmptyEntries);
            if (folder.Length != 1)
            {
                return result;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", defaultPath, folder[0]);
        }

        /// <summary>
        /// Depth-first listing: each entry is added under dir + "/" + name before its own folder is
        /// listed. Any exception, including a duplicate key from Add, is written to the console and
        /// ends listing at that level only. Entries already added are kept, and the caller sees no
        /// error.
        /// </summary>
        void TraverseFileSystem(Uri dir, IDictionary<Uri, FileStruct> result)
        {
            try
            {
                var content = ftpHandler.ListContent(dir);
                if (content == null || content.Count == 0)
                {
                    return;
                }

                foreach (var item in content)
                {
                    var newUri = new Uri(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", dir.AbsoluteUri, item.Name));
                    result.Add(newUri, item);
                    if (item.IsDirectory)
                    {
                        TraverseFileSystem(newUri, result);
                    }
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
            }
        }

        /// <summary>
        /// Always FTP, the only communication DownloadLforceProjectFiles accepts.
        /// </summary>
        public NonBusServerCommunication TypeOfDownloadCommunication { get { return NonBusServerCommunication.Ftp; } }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool DontSaveParameterSetAfterDownload { get { return false; } }

        /// <summary>
        /// Always false for this strategy.
        /// </summary>
        public bool SupportsDeviceApplicationDownloadInEasyStarter
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the same transfer and message handler on to LdaFileDownload.PostTransferWait.
        /// </summary>
        public void PostTransferAction(ITransfer transfer, ITransferMessageHandler messageHandler)
        {
            LdaFileDownload.PostTransferWait(transfer, messageHandler);
        }

        /// <summary>
        /// True for any device; the argument is not read.
        /// </summary>
        public bool SaveParameterSetAvailable(IDevice device)
        {
            return true;
        }

        /// <summary>
        /// True for any device; the argument is not read.
        /// </summary>
        public bool OfferToEnableController(IDevice device)
        {
            return true;
        }
    }
}
