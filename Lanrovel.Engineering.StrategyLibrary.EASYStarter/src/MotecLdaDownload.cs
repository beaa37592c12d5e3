/*
 * Drives one download of an application-data package to a connected device by writing its files
 * over the device file service and then running device commands through index parameters.
 * DownloadLforceProjectFiles is the only entry point. It resolves the needed services into
 * properties, and the private helpers read those properties and the stored Notification, so the
 * helpers depend on that setup having succeeded first. The sequence is: stop the PLC, replace the
 * files, load and save user data, handle IO-Link data and parameterize IO-Link devices, switch the
 * field bus if needed, restart, and check the PLC. Every step reports through the notification
 * object and returns false to end the whole download at the first failure.
 */
namespace Lanrovel.Engineering.StrategyLibrary.EASYStarter.Downloads
{
    using Iodd.Abstractions;
    using Lanrovel.Engineering.ApplicationData.Contracts.Model;
    using Lanrovel.Engineering.Communication.Contracts.Model;
    using Lanrovel.Engineering.Communication.Contracts.Services;
    using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
    using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
    using Lanrovel.Engineering.Device.Contracts.Services;
    using Lanrovel.Engineering.Device.Contracts.Strategies;
    using Lanrovel.Engineering.DeviceApplication.Contracts.Services;
    using Lanrovel.Engineering.Infrastructure.ProgressNotification;
    using Lanrovel.Engineering.IoLink.Contracts.Model;
    using Lanrovel.Engineering.IoLink.Contracts.Model.ResultsAndErrors;
    using Lanrovel.Engineering.IoLink.Contracts.Services;
    using Lanrovel.Engineering.Lxd.Common;
    using Lanrovel.Engineering.Lxd.Object;
    using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
    using Lanrovel.Engineering.LforceFilesTransfer.Contracts.SystemFacade;
    using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Strategies;
    using Lanrovel.Engineering.Parameter.Contracts.Model;
    using Lanrovel.Engineering.Parameter.Contracts.Services;
    using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
    using Lanrovel.Engineering.StrategyLibrary.EASYStarter.Properties;
    using Lanrovel.Model.Device;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xceed.FileSystem;

    /// <summary>
    /// The download strategy for PLC applications zipped in an LDA file (abbr. for Lanrovel Device Application)
    /// </summary>
    /// <remarks>
    /// This download strategy requires connection to a i700 device via an IEasyStarterController.
    /// </remarks>
    [StrategyComponent]
    public class MotecLdaDownload : ILforceFilesDownload, IDeviceStrategy
    {
        #region Properties

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        public IDevice Device { get; set; }

        /// <summary>
        /// Gets a value indicating whether this strategy supports downloading of LAM via LSM to the device.
        /// </summary>
        public bool HasLforceProjectFilesDownload
        {
            // The same check backs SupportsDeviceApplicationDownloadInEasyStarter, so both flags
            // depend only on the channel of the device's current connection.
            get { return this.IsSupported; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Downloads the specified parameter.
        /// </summary>
        public bool DownloadLforceProjectFiles(IApplicationDataFile applicationDataFile, ILforceProjectsFilesDownloadParameter parameter, ILforceProjectsFilesTransferNotification notification)
        {
            // Every helper reports through this property, so it is stored before any helper runs.
            // It stays set after the call returns, and ReportIoLinkParameterization reads it.
            this.Notification = notification;
            // An abort of an earlier download does not stop this one.
            this.Aborted = false;

            // The services are looked up again on every call. If any one is missing, the method
            // reports it and returns false before anything is sent to the device.
            this.ConnectionManager = SystemManager.GetService<IConnectionManager>();
            if (this.ConnectionManager == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Missing implementation of IConnectionManager"));
                return false;
            }

            this.DeviceFileServices = SystemManager.GetService<IDeviceFileServices>();
            if (this.DeviceFileServices == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Missing implementation of IDeviceFileServices"));
                return false;
            }

            this.ISeriesMotecDeviceApplicationDataService = SystemManager.GetService<IISeriesMotecDeviceApplicationDataService>();
            if (this.ISeriesMotecDeviceApplicationDataService == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Missing implementation of IISeriesMotecDeviceApplicationDataService"));
                return false;
            }

            this.LxdDescriptionManager = SystemManager.GetService<ILxdDescriptionManager>();
            if (this.LxdDescriptionManager == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Missing implementation of ILxdDescriptionManager"));
                return false;
            }

            this.ParameterManager = SystemManager.GetService<IIndexParameterManager>();
            if (this.ParameterManager == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Missing implementation of IIndexParameterManager"));
                return false;
            }

            this.SafetyManager = SystemManager.GetService<ISafetyManager>();
            if (this.SafetyManager == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "Missing implementation of ISafetyManager"));
                return false;
            }

            // The connection is passed to every file operation. The command helpers use the
            // parameter manager and the device instead of this connection.
            var connection = this.ConnectionManager.GetConnection(this.Device);
            if (connection == null)
            {
                notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "No connection"));
                return false;
            }

            // PlcAvailable reads the device description, not the package. When it reports a PLC,
            // the PLC is stopped before its files are replaced, and a failed stop ends the
            // download before any file is deleted.
            var plcAvailable = this.PlcAvailable();
            if (plcAvailable && !this.StopPlc())
            {
                return false;
            }

            // The service decides from the device and the package whether the IO-Link data file is
            // missing or dirty. It also supplies the per-terminal parameter data and device
            // descriptions that ParameterizeIoLinkDevices uses further down.
            var ioLinkDataFileIsMissingOrDirty = this.ISeriesMotecDeviceApplicationDataService.IoLinkDataFileIsMissingOrDirty(this.Device, applicationDataFile, out var ioLinkParameterFileDataSet, out var ioLinkDeviceDescriptionSet);

            // Deletes the fixed file set and writes the accepted load-folder and safety files. It
            // fails if no non-empty USER_DATA was written, and its out flag records whether a
            // non-empty PLC boot application was written.
            if (!this.DownloadIsmFiles(connection, applicationDataFile.ApplicationDataAbstractFiles, applicationDataFile.SafetyDataAbstractFiles, ioLinkDataFileIsMissingOrDirty, out var nonEmptyPlcBootAppDownloaded))
            {
                return false;
            }

            // Loading and then saving the user data both go through ExecuteCommand with different
            // subindices. Each waits 3000 ms after the device reports completion.
            if (!this.LoadUserData())
            {
                return false;
            }

            if (!this.SaveUserData())
            {
                return false;
            }

            // The IO-Link file is written here only when the service did not report it missing or
            // dirty. In the dirty case, DownloadIsmFiles also skipped it.
            var ioLinkDataFileDownloaded = false;
            if (!ioLinkDataFileIsMissingOrDirty && !this.DownloadIoLinkDataFile(connection, applicationDataFile.ApplicationDataAbstractFiles, out ioLinkDataFileDownloaded))
            {
                return false;
            }

            var enableParameterSaving = false;
            // Parameterization runs only when there is at least one terminal entry. It returns
            // false only for an invalid input set or an exception, so a single device that is not
            // parameterized does not end the download.
            if (ioLinkParameterFileDataSet != null && 0 < ioLinkParameterFileDataSet.Count && !this.ParameterizeIoLinkDevices(ioLinkParameterFileDataSet, ioLinkDeviceDescriptionSet, out enableParameterSaving))
            {
                return false;
            }

            // When at least one IO-Link device was parameterized and the IO-Link file was not
            // written, user data is saved a second time.
            if (ioLinkDataFileDownloaded == false && enableParameterSaving && !this.SaveUserData())
            {
                return false;
            }

            // Only the character at index 7 of the two encoded type strings is compared. The
            // character from the package is kept for ChangeFieldBus.
            var fieldBusChanged = this.DownloadChangesFieldBus(applicationDataFile, out var fieldBusCharacterFromLda);

            // USER_DATA is written again when the field bus changes or a safety option is
            // parameterised. This happens before the field bus parameter is written and before the
            // restart.
            if (fieldBusChanged || this.SafetyManager.HasParameterisedSafetyOption(this.Device))
            {
                if (!this.DownloadUserData(connection, applicationDataFile.ApplicationDataAbstractFiles))
                {
                    return false;
                }
            }

            // ChangeFieldBus returns false for characters it does not map, such as 'U' or 'S'. In
            // that case a detected field bus change ends the download here.
            if (fieldBusChanged && !this.ChangeFieldBus(fieldBusCharacterFromLda))
            {
                return false;
            }

            // The restart waits 500 ms before and after the command, and also waits for the
            // command to report completion.
            if (!this.RestartDevice())
            {
                return false;
            }

            // The running check applies only when the device has a PLC and a boot application with
            // content was written. An empty or missing boot application skips it.
            if (plcAvailable && nonEmptyPlcBootAppDownloaded && !this.PlcIsRunning())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aborts the current download.
        /// </summary>
        public void Abort()
        {
            // The flag is checked only between file operations in DownloadIsmFiles. Later steps
            // run to completion once they have started. The next download clears it.
            this.Aborted = true;
        }

        /// <summary>
        /// Type of communication the DownloadLF() uses
        /// </summary>
        public NonBusServerCommunication TypeOfDownloadCommunication
        {
            // Fixed for this strategy and independent of the device or its connection.
            get { return NonBusServerCommunication.ViaSslc; }
        }

        /// <summary>
        /// Gets a value indicating whether no SaveParameterSet should be performed after Download.
        /// </summary>
        public bool DontSaveParameterSetAfterDownload
        {
            // Always true here; together with SaveParameterSetAvailable returning false, no
            // parameter-set save is offered after this download.
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this strategy supports downloading device application data to the device.
        /// </summary>
        public bool SupportsDeviceApplicationDownloadInEasyStarter => this.IsSupported;

        /// <summary>
        /// Will be called after any ExecuteTransfer to all active strategies for all executors
        /// </summary>
        /// <param name="transfer">The Transfer</param>
        /// <param name="messageHandler">The Transfer MessageHandler</param>
        public void PostTransferAction(ITransfer transfer, ITransferMessageHandler messageHandler)
        {
        }

        /// <summary>
        /// Determine if an save parameter set should be performed after Download.
        /// </summary>
        /// <param name="device">The Device on which to determine save parameter set function is provided.</param>
        /// <returns>Returns <c>true</c> if save parameter set can be performed; otherwise, <c>false</c></returns>
        public bool SaveParameterSetAvailable(IDevice device)
        {
            // Returns false for every device, matching DontSaveParameterSetAfterDownload.
            return false;
        }

        /// <summary>
        /// Whether to enable the controller.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        /// <returns>
        /// True if controller can be enabled.
        /// </returns>
        public bool OfferToEnableController(IDevice device)
        {
            // Returns false for every device, so no offer to enable the controller is made after
            // this download.
            return false;
        }

        /// <summary>
        /// Changing F_FieldBus.
        /// </summary>
        private bool ChangeFieldBus(char fieldBusCharacterFromLda)
        {
            // The value stays null for 'U', 'S' and any character without a case, and the method
            // then returns false without touching the device.
            byte? value = null;

            switch (fieldBusCharacterFromLda)
            {
                // Each mapped case gives a fixed byte, which is written unchanged into the index
                // parameter below.
                case 'G':
                    value = 0x47;
                    break;

                case 'R':
                    value = 0x52;
                    break;

                case 'T':
                    value = 0x54;
                    break;

                case 'U':
                    break;

                case 'V':
                    value = 0x56;
                    break;

                case 'S':
                    break;
            }

            // The method returns false here for any character without a byte value, such as the
            // '_' placeholder that DownloadChangesFieldBus gives when it finds no change.
            if (!value.HasValue)
            {
                return false;
            }

            // The target is the index parameter 8991, subindex 5 of this device. If it cannot be
            // resolved, the method fails without writing.
            var parameter = this.ParameterManager.GetIndexParameter(this.Device, 8991, 5);
            if (parameter == null)
            {
                return false;
            }

            var parameterValue = this.ParameterManager.CreateParameterValue(parameter, null, value);
            if (parameterValue == null)
            {
                return false;
            }

            var writeResult = this.ParameterManager.Write(parameterValue);
            // A null result or a result without a parameter value counts as failure, as does an
            // error. This is stricter than ExecuteCommand, which accepts a null write result.
            if (writeResult?.ParameterValue == null || writeResult.HasError)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the download changes F_FieldBus.
        /// </summary>
        private bool DownloadChangesFieldBus(IApplicationDataFile applicationDataFile, out char fieldBusCharacterFromLda)
        {
            // '_' is only a placeholder for the early returns below. It has no case in
            // ChangeFieldBus.
            fieldBusCharacterFromLda = '_';

            // The current type comes from the device description, via null-propagation through
            // each level. A missing level gives null and is handled as empty.
            var encodedType = this.LxdDescriptionManager.GetLxd(this.Device)?.Identity?.LanrovelSoftwareIdentification?.EncodedType;
            if (string.IsNullOrEmpty(encodedType))
            {
                return false;
            }

            if (string.IsNullOrEmpty(applicationDataFile.LdaEncodedType))
            {
                return false;
            }

            // Both strings need at least eight characters so that index 7 exists. Shorter strings
            // mean the field bus is treated as unchanged.
            if (encodedType.Length < 8 || applicationDataFile.LdaEncodedType.Length < 8)
            {
                return false;
            }

            var currentValue = encodedType[7];
            fieldBusCharacterFromLda = applicationDataFile.LdaEncodedType[7];

            // For example, if the device string has 'R' at index 7 and the package has 'G', this
            // returns true with 'G', which ChangeFieldBus writes as 0x47.
            return currentValue != fieldBusCharacterFromLda;
        }

        /// <summary>
        /// Download ACPU or ISM files.
        /// </summary>
        private bool DownloadIsmFiles(IConnection connection, IReadOnlyCollection<AbstractFile> loadFolderFiles, IDictionary<AbstractFile, string> safetyFolderFiles, bool ioLinkDataFileIsDirty, out bool nonEmptyPlcBootAppDownloaded)
        {
            // The out value stays false on every early return, so the caller skips the running
            // check after a failed or partial download.
            nonEmptyPlcBootAppDownloaded = false;

            var userDataDownloaded = false;

            var deletedFilesCount = 0;

            // Progress starts at 0 of 100, then counts the deletions against the list size. With
            // nine names, the last step reports 9 of 9.
            this.Notification.NotifyProgress(0, 100, Resources.DeletingFiles);
            foreach (var fileName in IsmFilesToBeDeleted)
            {
                // Abort is checked before each file operation. A deletion or write already in
                // progress is not interrupted.
                if (this.Aborted)
                {
                    this.Notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                    return false;
                }

                // The result of the delete is not inspected, so a name the device does not have
                // does not stop the loop.
                this.DeviceFileServices.DeleteFile(connection, fileName);
                this.Notification.NotifyProgress(++deletedFilesCount, IsmFilesToBeDeleted.Count, Resources.DeletingFiles);
            }

            if (loadFolderFiles != null && loadFolderFiles.Any())
            {
                foreach (var abstractFile in loadFolderFiles)
                {
                    if (this.Aborted)
                    {
                        this.Notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                        return false;
                    }

                    // Only names in the accepted list are written from the load folder; others are
                    // skipped silently. IO_LINK_DATA is also skipped when the service reported it
                    // missing or dirty.
                    if (IsmFilesAcceptedForStandardDownload.Contains(abstractFile.Name) && !(abstractFile.Name.Equals("IO_LINK_DATA") & ioLinkDataFileIsDirty))
                    {
                        // An accepted file with Size 0 is written too. A boot application or user
                        // data file only counts as downloaded when it has content.
                        if (this.DownloadSingleFile(connection, abstractFile))
                        {
                            // A successful write of an empty file still counts as success, because
                            // DownloadSingleFile skips writing zero bytes and returns true.
                            if (abstractFile.Name.Equals("PLC_BOOT_APP") && 0 < abstractFile.Size)
                            {
                                nonEmptyPlcBootAppDownloaded = true;
                            }
                            else if (abstractFile.Name.Equals("USER_DATA") && 0 < abstractFile.Size)
                            {
                                userDataDownloaded = true;
                            }
                        }
                        else
                        {
                            // The first failed write ends the loop, leaving the files that were
                            // already deleted or written in place.
                            return false;
                        }
                    }
                }
            }

            // This check runs after all load-folder files are written. A package without non-empty
            // USER_DATA therefore fails after the old files are deleted and the others are
            // written.
            if (!userDataDownloaded)
            {
                this.Notification.NotifyError(string.Format(CultureInfo.InvariantCulture, Resources.LdaIncompleteMissingUserData));
                return false;
            }

            // Safety files are written whatever their names. The dictionary value is the file name
            // on the device and is passed as the target name.
            if (safetyFolderFiles != null && safetyFolderFiles.Any())
            {
                foreach (var abstractFile in safetyFolderFiles)
                {
                    if (this.Aborted)
                    {
                        this.Notification.NotifyError(string.Format(CultureInfo.InvariantCulture, "User abort"));
                        return false;
                    }

                    if (!this.DownloadSingleFile(connection, abstractFile.Key, abstractFile.Value))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Download the IO-Link data file.
        /// </summary>
        private bool DownloadIoLinkDataFile(IConnection connection, IReadOnlyCollection<AbstractFile> loadFolderFiles, out bool downloaded)
        {
            // An empty or null folder is success with nothing downloaded. A folder without
            // IO_LINK_DATA gives the same result.
            downloaded = false;

            if (loadFolderFiles == null || !loadFolderFiles.Any())
            {
                return true;
            }

            foreach (var abstractFile in loadFolderFiles)
            {
                // Only the first IO_LINK_DATA entry is written; the loop stops after it.
                if (abstractFile.Name.Equals("IO_LINK_DATA"))
                {
                    this.Notification.NotifyProgress(0, 100, string.Format(Resources.WritingFile, abstractFile.Name));

                    // Fixed pauses of 2000 ms before and 500 ms after surround the write. They are
                    // not based on any device response.
                    Thread.Sleep(2000);
                    var success = this.DownloadSingleFile(connection, abstractFile); // Must zo before enabling of controller.
                    Thread.Sleep(500);

                    if (!success)
                    {
                        return false;
                    }

                    // This flag is set only after a successful write. The caller uses it to decide
                    // whether a second user-data save is needed after IO-Link parameterization.
                    downloaded = true;

                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Download the user data file.
        /// </summary>
        private bool DownloadUserData(IConnection connection, IReadOnlyCollection<AbstractFile> loadFolderFiles)
        {
            // Returns true without writing when there is no load folder content, so the caller
            // goes on to the field bus change and restart.
            if (loadFolderFiles == null || !loadFolderFiles.Any())
            {
                return true;
            }

            foreach (var abstractFile in loadFolderFiles)
            {
                // Writes only the first USER_DATA entry. If there is none, the method still
                // reports success.
                if (abstractFile.Name.Equals("USER_DATA"))
                {
                    this.Notification.NotifyProgress(0, 100, string.Format(Resources.WritingFile, abstractFile.Name));

                    Thread.Sleep(500);
                    var success = this.DownloadSingleFile(connection, abstractFile); // Must zo before enabling of controller.
                    Thread.Sleep(500);

                    if (!success)
                    {
                        return false;
                    }

                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Download a single file.
        /// </summary>
        private bool DownloadSingleFile(IConnection connection, AbstractFile abstractFile, string targetFileName = null)
        {
            // Without an explicit target name, the file is written under its name in the package.
            // Safety files pass their own name.
            if (string.IsNullOrEmpty(targetFileName))
            {
                targetFileName = abstractFile.Name;
            }

            byte[] fileBytes;
            // The whole file is read into memory using the size reported by the package. The size
            // is cast to int, so it must fit in an int.
            using (var stream = abstractFile.OpenRead())
            {
                var reader = new BinaryReader(stream);
                fileBytes = reader.ReadBytes((int)abstractFile.Size);
            }

            // Progress<T> raises ProgressChanged through the captured synchronization context, or
            // the thread pool if there is none, so these notifications may arrive asynchronously.
            var progress = new Progress<Percentage>();
            progress.ProgressChanged += (sender, percentage) =>
                {
                    this.Notification.NotifyProgress(percentage.Value, 100, string.Format(Resources.WritingFile, targetFileName));
                };

            // An empty file is never sent to the device, yet the method returns true. Callers use
            // the file size, not this result, to tell if content was written.
            if (fileBytes.Length > 0)
            {
                var result = this.DeviceFileServices.WriteFile(connection, targetFileName, fileBytes, progress);
                if (result.HasError)
                {
                    // The error object is formatted into the message after the target file name,
                    // so the user can see which file failed.
                    this.Notification.NotifyError(targetFileName + " - " + string.Format(CultureInfo.InvariantCulture, $"{result.ErrorObject}"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Executes commands on device via Motec port.
        /// </summary>
        /// <param name="index">The index of the command.</param>
        /// <param name="subIndex">The subindex of the command.</param>
        /// <param name="waitBeforeExecution">The maximum number of milliseconds to wait as time for completion of command execution. If the command has been completed before, the waiting time is reduced accordingly.</param>
        /// <param name="waitAfterExecution">The maximum number of milliseconds to wait as time to update over Sercos. If the update has been completed before, the waiting time is reduced accordingly.</param>
        /// <param name="message">Message shown in progress notification.</param>
        /// <returns>True on success otherwise false.</returns>
        private bool ExecuteCommand(int index, int subIndex, int waitBeforeExecution, int waitAfterExecution, string message)
        {
            // Every command is a device index parameter. The command is started by writing the
            // parsed text "1", and it is finished when a read of the same parameter gives 0.
            var commandParameter = this.ParameterManager.GetIndexParameter(this.Device, index, subIndex);
            if (commandParameter == null)
            {
                return false;
            }

            // The value is parsed once, before any waiting, so a parameter that cannot take "1"
            // fails without a write.
            var commandParameterValue = this.ParameterManager.Parse(commandParameter, "1");
            if (commandParameterValue?.Value?.DeviceValue == null || !commandParameterValue.Successful)
            {
                return false;
            }

            this.Notification.NotifyProgress(0, 100, message); // Waiting for completion of command execution and update over Sercos

            // For example, RestartDevice passes 500, so this sleeps 500 ms at 25 percent before
            // writing. Commands that pass 0 skip this step.
            if (0 < waitBeforeExecution)
            {
                this.Notification.NotifyProgress(25, 100, message); // Waiting for completion of command execution
                Thread.Sleep(waitBeforeExecution);
            }

            var executionResult = this.ParameterManager.Write(commandParameterValue.Value);
            // A null write result is treated as success here; only a result that reports an error
            // stops the command.
            if (executionResult != null && executionResult.HasError)
            {
                return false;
            }

            var waitingFinished = false;
            // Polls about every 500 ms for up to 30 seconds of wall-clock time, so there are at
            // most about 60 reads.
            var waitingForExecutionUntil = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < waitingForExecutionUntil)
            {
                Thread.Sleep(500);
                this.Notification.NotifyProgress(50, 100, message); // Waiting for completion of command execution and update over Sercos
                var indexParameterValue = this.ParameterManager.Read(commandParameter);
                if (indexParameterValue?.ParameterValue?.DeviceValue != null && !indexParameterValue.HasError)
                {
                    try
                    {
                        // A read value that cannot be converted to an int is ignored, and polling
                        // continues until the time limit.
                        var value = Convert.ToInt32(indexParameterValue.ParameterValue.DeviceValue);
                        waitingFinished = value == 0;
                    }
                    catch
                    {
                    }
                }

                if (waitingFinished)
                {
                    break;
                }
            }

            // If the device never reports 0 within 30 seconds, the command fails, and the caller
            // ends the download.
            if (!waitingFinished)
            {
                return false;
            }

            // For example, LoadUserData and SaveUserData sleep 3000 ms here, while StopPlc and
            // RestartDevice sleep 500 ms.
            if (0 < waitAfterExecution)
            {
                this.Notification.NotifyProgress(75, 100, message); // Waiting for update over Sercos
                Thread.Sleep(waitAfterExecution);
            }

            this.Notification.NotifyProgress(100, 100, message);
            return true;
        }

        /// <summary>
        /// Restart device.
        /// </summary>
        /// <returns>True on success otherwise false.</returns>
        private bool RestartDevice()
        {
            // All command helpers use index 0x2022 and differ only in subindex and waits. This one
            // waits 500 ms before and after.
            return this.ExecuteCommand(0x2022, 0x23, 500, 500, Resources.WaitForReboot);
        }

        /// <summary>
        /// Load user data.
        /// </summary>
        /// <returns>True on success otherwise false.</returns>
        private bool LoadUserData()
        {
            // No wait before the command; 3000 ms after the device reports completion.
            return this.ExecuteCommand(0x2022, 0x04, 0, 3000, Resources.LoadingUserData);
        }

        /// <summary>
        /// Save user data.
        /// </summary>
        /// <returns>True on success otherwise false.</returns>
        private bool SaveUserData()
        {
            // Same waits as LoadUserData. It is called after loading, and again when IO-Link
            // devices were parameterized without the IO-Link file being written.
            return this.ExecuteCommand(0x2022, 0x03, 0, 3000, Resources.SavingUserData);
        }

        /// <summary>
        /// Stop PLC.
        /// </summary>
        /// <returns>True on success otherwise false.</returns>
        private bool StopPlc()
        {
            // No wait before the command; 500 ms after completion. It is called before any file is
            // deleted.
            return this.ExecuteCommand(0x2022, 0x2D, 0, 500, Resources.StoppingPlc);
        }

        /// <summary>
        /// Determine whether the PLC is running.
        /// </summary>
        /// <returns>True if the PLC is running otherwise false.</returns>
        private bool PlcIsRunning()
        {
            // Only a state value of exactly 1 counts as running. Any other value, a failed read,
            // or a conversion error leads to the error notification below.
            const uint Running = 1;

            // Unlike the command helpers, this resolves the parameter by IndexId 0x5810, subindex
            // 1.
            var parameter = this.ParameterManager.GetParameter(this.Device, new IndexId(0x5810, 1));
            if (parameter != null)
            {
                var value = this.ParameterManager.Read(parameter);
                if (value?.ParameterValue?.DeviceValue != null && !value.HasError)
                {
                    try
                    {
                        var plcState = Convert.ToUInt32(value.ParameterValue.DeviceValue);
                        if (Running == plcState)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The error is raised only after the files were written and the device restarted, so
            // the download fails with the new application in place.
            this.Notification.NotifyError(Resources.PlcProgramDownloadedButNotRunning);
            return false;
        }

        /// <summary>
        /// Parameterize all IO-Link devices with parameter download information.
        /// </summary>
        private bool ParameterizeIoLinkDevices(SortedDictionary<int, IoLinkParameterFileData> ioLinkParameterFileDataSet, SortedDictionary<int, IoLinkDeviceDescription> ioLinkDeviceDescriptionSet, out bool atLeastOneIoLinkDeviceWasParameterized)
        {
            // The out flag is set only by a device that finished parameterization. Skipped or
            // failed terminals leave it false.
            atLeastOneIoLinkDeviceWasParameterized = false;

            try
            {
                // Both sets must be present, non-empty, and have the same count. A count mismatch
                // fails the whole step, even though lookups below go by terminal number.
                if (ioLinkParameterFileDataSet == null || 0 == ioLinkParameterFileDataSet.Count || ioLinkDeviceDescriptionSet == null || 0 == ioLinkDeviceDescriptionSet.Count || ioLinkParameterFileDataSet.Count != ioLinkDeviceDescriptionSet.Count)
                {
                    return false;
                }

                // Capabilities may be null when the device has no IO-Link function strategy. Each
                // terminal then gets null capabilities, and the backup-method switch is skipped.
                var deviceCapabilities = SystemManager.FunctionStrategyManager.GetFunctionStrategy<IIoLinkFunctionStrategy>(this.Device)?.GetDeviceCapabilities(this.Device);

                // SortedDictionary keys come in ascending terminal order, so terminals are
                // parameterized one after another from the lowest number.
                foreach (var terminalNumber in ioLinkParameterFileDataSet.Keys)
                {
                    var ioLinkParameterFileData = ioLinkParameterFileDataSet[terminalNumber];

                    Iodd.Abstractions.IoLinkDeviceDescription ioLinkDeviceDescription;
                    // A terminal is skipped when its data is null, it has no writable values, or
                    // it has no matching description.
                    if (ioLinkParameterFileData != null && ThereAreIoLinkParameterValuesToWrite(ioLinkParameterFileData) && ioLinkDeviceDescriptionSet.TryGetValue(terminalNumber, out ioLinkDeviceDescription) && ioLinkDeviceDescription != null)
                    {
                        var terminalCapabilities = deviceCapabilities?.GetTerminalCapabilities(terminalNumber);

                        this.ParameterizeSingleIoLinkDevice(terminalNumber, terminalCapabilities, ioLinkParameterFileData, ioLinkDeviceDescription, out var parameterizationDone);

                        if (parameterizationDone)
                        {
                            atLeastOneIoLinkDeviceWasParameterized = true;
                        }
                    }
                }

                // Devices that were not permitted or failed to write still lead to true here. They
                // report their own messages, so only the out flag shows whether anything was
                // written.
                return true;
            }
            catch
            {
                // Any exception from the services ends the step with false, and the caller then
                // ends the download.
                return false;
            }
        }

        /// <summary>
        /// Parameterize one IO-Link device with the download information given in ioLinkParameterFileData.
        /// </summary>
        private void ParameterizeSingleIoLinkDevice(int terminalNumber, ITerminalCapabilities terminalCapabilities, IoLinkParameterFileData ioLinkParameterFileData, IoLinkDeviceDescription ioLinkDeviceDescription, out bool parameterizationDone)
        {
            // This method reports failures through notifications and the out flag, not by a return
            // value.
            parameterizationDone = false;

            // Terminals with no connected device or a mismatched vendor or device ID are skipped
            // after a message.
            if (!this.ParameterizeIoLinkDeviceIsPermitted(terminalNumber, ioLinkParameterFileData))
            {
                return;
            }

            var parameterCommunicationService = SystemManager.GetService<IIoLinkParameterCommunication2>();
            var smiAccessParameter = parameterCommunicationService?.GetSmiAccessParameter(this.Device);
            if (smiAccessParameter == null)
            {
                return;
            }

            // ProgressMessage is shared state that ReportIoLinkParameterization reads, so it is
            // set before the first report and the block write.
            this.ProgressMessage = string.Format(Resources.WritingIoLinkParameterValues, terminalNumber);
            this.ReportIoLinkParameterization(new Percentage(0));

            // Returns true only when the backup method was 2 and was switched to 1. Only in that
            // case is it set back to 2 after the write.
            var backupMethodChanged = this.ChangeBackupMethodFromRestoreToBackupAndRestore(terminalCapabilities);
            // All parameter values of the terminal are written in one block call, with progress
            // sent to ReportIoLinkParameterization. The last argument is passed as given to
            // WriteBlock.
            var writeBlockResult = parameterCommunicationService.WriteBlock(ioLinkParameterFileData.ParameterValues.ToList(), smiAccessParameter, terminalNumber, ioLinkDeviceDescription, null, new Progress<Percentage>(this.ReportIoLinkParameterization), 10 /*177_DeviceState_Parameterization_active*/);
            // Any condensed result other than Success counts as failure for this terminal. The
            // other terminals are still processed.
            if (writeBlockResult.CondensedResult != WriteBlockResult.CondensedResultValues.Success)
            {
                this.Notification.NotifyError(string.Format(Resources.ParameterizingIoLinkDeviceFailed, terminalNumber));
                return;
            }

            if (backupMethodChanged)
            {
                this.ChangeBackupMethodToRestore(terminalCapabilities);
            }

            this.ReportIoLinkParameterization(new Percentage(100));
            parameterizationDone = true;

            // Pauses 500 ms after each successful terminal before the next terminal is processed.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Allows parameterization including restore.
        /// </summary>
        private bool ChangeBackupMethodFromRestoreToBackupAndRestore(ITerminalCapabilities terminalCapabilities)
        {
            // Without a backup-method address in the terminal capabilities, nothing is changed and
            // false is returned.
            if (null == terminalCapabilities?.BackupMethodAddress)
            {
                return false;
            }

            var parameter = this.ParameterManager.GetIndexParameter(this.Device, terminalCapabilities.BackupMethodAddress.Index, terminalCapabilities.BackupMethodAddress.SubIndex);
            if (parameter == null)
            {
                return false;
            }

            var parameterValue = this.ParameterManager.Read(parameter);
            if (parameterValue?.ParameterValue?.DeviceValue == null || parameterValue.HasError)
            {
                return false;
            }

            try
            {
                // A current value other than 2 leaves the parameter as it is. If the value cannot
                // be converted, the exception is swallowed and the method goes on to write 1.
                var currentBackupMethod = Convert.ToInt32(parameterValue.ParameterValue.DeviceValue);
                if (2 != currentBackupMethod)
                {
                    return false;
                }
            }
            catch
            {
            }

            // The text "1" is parsed against the backup-method parameter itself. The result is
            // written only if parsing succeeded.
            var compressionModeParameterValue = this.ParameterManager.Parse(parameter, "1");
            if (compressionModeParameterValue?.Value == null || !compressionModeParameterValue.Successful)
            {
                return false;
            }

            var writeResult = this.ParameterManager.Write(compressionModeParameterValue.Value);
            var changeSucceeded = writeResult?.ParameterValue != null && !writeResult.HasError;

            // The below wait is necessary because otherwise most devices (except C55 and C53) do not work
            Thread.Sleep(3000);

            // The 3000 ms wait runs even when the write failed. The result tells the caller
            // whether to reset the backup method to 2 afterwards.
            return changeSucceeded;
        }

        /// <summary>
        /// Resets backup method to restore.
        /// </summary>
        private void ChangeBackupMethodToRestore(ITerminalCapabilities terminalCapabilities)
        {
            // Writes the text "2" back to the same address that
            // ChangeBackupMethodFromRestoreToBackupAndRestore changed.
            if (null == terminalCapabilities?.BackupMethodAddress)
            {
                return;
            }

            var parameter = this.ParameterManager.GetIndexParameter(this.Device, terminalCapabilities.BackupMethodAddress.Index, terminalCapabilities.BackupMethodAddress.SubIndex);
            if (parameter == null)
            {
                return;
            }

            var parameterValue = this.ParameterManager.Parse(parameter, "2");
            if (parameterValue.Value == null)
            {
                return;
            }

            // Waits 3000 ms before and 2500 ms after the write. The write result is not checked,
            // so this step cannot fail the parameterization.
            Thread.Sleep(3000);
            this.ParameterManager.Write(parameterValue.Value);
            Thread.Sleep(2500);
        }

        /// <summary>
        /// Returns true at the first value whose parameter is write-only or read-write. Null values
        /// or parameters give a null access right and are passed over, and an empty list gives
        /// false.
        /// </summary>
        private static bool ThereAreIoLinkParameterValuesToWrite(IoLinkParameterFileData ioLinkParameterFileData)
        {
            foreach (var ioLinkParameterValue in ioLinkParameterFileData.ParameterValues)
            {
                var ioLinkParameter = ioLinkParameterValue?.Parameter;
                var accessRights = ioLinkParameter?.AccessRights;
                if (accessRights == Iodd.Abstractions.VariableDescription.AccessRights.WriteOnly || accessRights == Iodd.Abstractions.VariableDescription.AccessRights.ReadWrite)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This method contains a check whether a specific IO-Link device should be parameterized as it is allowed by the user's free choice.
        /// </summary>
        private bool ParameterizeIoLinkDeviceIsPermitted(int terminalNumber, IoLinkParameterFileData ioLinkParameterFileData)
        {
            // The currently connected device is identified per terminal through the service. A
            // missing service gives null and is treated as no connected device.
            var currentIdentifierValues = SystemManager.GetService<ITerminalFunctionIdentification>()?.DetermineIdentifierValues(this.Device, terminalNumber);

            // A null or 0 vendor ID or device ID means no device is connected. The message names
            // the device from the parameter file in the current UI language.
            if (currentIdentifierValues?.CurrentVendorId == null || 0 == currentIdentifierValues.CurrentVendorId || null == currentIdentifierValues.CurrentDeviceId || 0 == currentIdentifierValues.CurrentDeviceId)
            {
                this.Notification.NotifyMessage(string.Format(Resources.NoIoLinkDownloadForThisTerminalBecauseOfNoConnectedDevice, ioLinkParameterFileData.GetDeviceName(CultureSettings.Language.TwoLetterISOLanguageName), terminalNumber), true);
                return false; // Do not parameterize if device is not connected.
            }

            // The connected device must match both vendor ID and device ID from the parameter
            // file. Otherwise it is treated as incompatible and skipped.
            if (currentIdentifierValues.CurrentVendorId != ioLinkParameterFileData.VendorId || currentIdentifierValues.CurrentDeviceId != ioLinkParameterFileData.DeviceId)
            {
                this.Notification.NotifyMessage(string.Format(Resources.NoIoLinkDownloadForThisTerminalBecauseOfIncompatibleDevice, ioLinkParameterFileData.GetDeviceName(CultureSettings.Language.TwoLetterISOLanguageName), terminalNumber), true);
                return false; // Do not parameterize if device is incompatible.
            }

            return true;
        }

        /// <summary>
        /// This serves both as the direct progress call and as the Progress&lt;Percentage&gt;
        /// callback in WriteBlock. It uses the shared ProgressMessage and falls back to an empty
        /// text.
        /// </summary>
        private void ReportIoLinkParameterization(Percentage percentage)
        {
            this.Notification?.NotifyProgress(percentage.Value, 100, this.ProgressMessage ?? string.Empty);
        }

        /// <summary>
        /// Determine whether the LDA contains any PLC data.
        /// </summary>
        /// <returns>True if the LDA contains any PLC data otherwise false</returns>
        private bool PlcAvailable()
        {
            // The PLC check uses the description of the device currently loaded, not the package
            // being downloaded.
            var lxd = this.LxdDescriptionManager.GetLxd(this.Device);
            if (lxd?.Identity?.LanrovelSoftwareIdentification?.ObjectValuePatterns == null)
            {
                return false;
            }

            foreach (var objectPattern in lxd.Identity.LanrovelSoftwareIdentification.ObjectValuePatterns)
            {
                // The "0x" prefix is removed and the rest is parsed as a hexadecimal number. For
                // example, "0x0012" becomes 0x12, bit 1 is set, and the result is true. Only the
                // first pattern for 0x2012/0x0F is used. If that pattern fails to parse, the loop
                // goes on to later entries.
                if (objectPattern.Index == 0x2012 && objectPattern.SubIndex == 0x0F && ushort.TryParse(objectPattern.Pattern.Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort pattern))
                {
                    return (pattern & 0x0002) != 0;
                }
            }

            return false;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Internal constant; no member shown here uses it.
        /// </summary>
        internal const string PortFilePrefix = "Port";

        /// <summary>
        /// Channel IDs compared by IsSupported. The entries are matched as exact strings, including
        /// braces and letter case.
        /// </summary>
        private static readonly List<string> ChannelsWithFileTransferSupport = new List<string> { "{BEFE7F49-8639-4348-9156-5BD41CA3ED25}" /*IMotecDriveConfigurationChannel.ChannelGuidString*/, "{4E5C5AE5-363F-48A2-8EBB-C0B12BE286BA}" /* EasyStarter Controller Uses the MotecDrive */, "eec24e0f-4726-4215-8869-1c686ad3deae" /* EASY ADS EtherCAT (LD2), whose file services write files */ };

        /// <summary>
        /// All nine names are deleted on the device at the start of each download, whether or not
        /// the package contains them. PLC_RETAIN_DATA and parErr.i7psf are deleted but are not in
        /// the accepted list below.
        /// </summary>
        internal static List<string> IsmFilesToBeDeleted = new List<string>
        {
            "USER_DATA",
            "USER_DEFAULT_SETTINGS",
            "IO_LINK_DATA",
            "PLC_BOOT_APP",
            "PLC_PARAM_CONFIG",
            "PLC_RETAIN_DATA",
            "parSafety.i7psf",
            "parErr.i7psf",
            "SafePWD.pwd",
        };

        /// <summary>
        /// Load-folder files with other names are skipped. Safety-folder files are written
        /// regardless of this list.
        /// </summary>
        internal static List<string> IsmFilesAcceptedForStandardDownload = new List<string>
        {
            "USER_DATA",
            "USER_DEFAULT_SETTINGS",
            "IO_LINK_DATA",
            "PLC_BOOT_APP",
            "PLC_PARAM_CONFIG",
            "parSafety.i7psf",
            "SafePWD.pwd",
        };
        #endregion

        #region Internal Properties

        /// <summary>
        /// Set at the start of each download. Helpers other than ReportIoLinkParameterization use
        /// it without a null check.
        /// </summary>
        private ILforceProjectsFilesTransferNotification Notification { get; set; }

        /// <summary>
        /// Set per IO-Link terminal and kept between calls, so it holds the last terminal's text
        /// until it is set again.
        /// </summary>
        private string ProgressMessage { get; set; }

        private bool IsSupported
        {
            get
            {
                // Reading this property fills ConnectionManager if it is still null, so a support
                // query can set state that a download later replaces.
                if (this.ConnectionManager == null)
                {
                    this.ConnectionManager = SystemManager.GetService<IConnectionManager>();
                }

                // Without a connection or channel ID, the download is reported as not supported.
                var connection = this.ConnectionManager?.GetConnection(this.Device);
                if (connection != null)
                {
                    if (connection.Channel?.Id != null)
                    {
                        // Only the listed channel IDs support the download. The comparison is
                        // an exact, case-sensitive string match.
                        return ChannelsWithFileTransferSupport.Contains(connection.Channel.Id);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Set by Abort and cleared at the start of each download; only DownloadIsmFiles reads it.
        /// </summary>
        private bool Aborted { get; set; }

        /// <summary>
        /// This and the other service properties are filled by DownloadLforceProjectFiles. The
        /// private helpers assume they are non-null, so they must only run after the lookups there
        /// succeed.
        /// </summary>
        internal IConnectionManager ConnectionManager { get; private set; }

        internal IDeviceFileServices DeviceFileServices { get; private set; }

        internal IISeriesMotecDeviceApplicationDataService ISeriesMotecDeviceApplicationDataService { get; private set; }

        internal ILxdDescriptionManager LxdDescriptionManager { get; private set; }

        internal IIndexParameterManager ParameterManager { get; private set; }

        internal ISafetyManager SafetyManager { get; private set; }
        #endregion
    }
}
