/*
 * Sends firmware files to a device over an OPC UA or SFTP file channel, then starts and watches
 * the device's own installation through a separate parameter channel. Download writes each
 * external file or archive entry through the IServerDownload picked in the constructor. It then
 * opens the parameter connection and polls a status parameter: it answers a first zero with a
 * start command, follows the progress values, and waits for the device to restart, reconnect and
 * report zero again. Progress goes out through ProgressLimitsChanged and ProgressChanged, either
 * forwarded from the transfer object's events or computed here. User messages pass through a queue
 * that a worker thread empties by raising NewMsg. Download and Dispose use the address stored by
 * Connect, so Connect has to run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.OpcUaClient.Errors;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;
using Microsoft.Practices.Unity;
using Xceed.FileSystem;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    ///  Implements the DeviceServerDownload as local strategy.
    ///  The given parameter and download communications are channels to transfer the needed
    ///  firmwarefiles. The device then uses the ParameterChannel to activate the
    ///  file transfer. The ParameterChannel is needed by the device because it is
    ///  localy installed.
    /// </summary>
    public class FirmwareDownloadDeviceServer : IFirmwareDownload, IDisposable, IFirmwareDownloadTransferConnect
    {
        #region FirmwareProvider
        /// <summary>
        /// Stays null until Unity injection or the setter fills it, and the getter keys its retry
        /// on that null.
        /// </summary>
        private IFirmwareProvider firmwareProvider = null;

        /// <summary>
        /// Getter/setter for the <see cref="IFirmwareProvider"/> referenced by this object.
        /// </summary>
        [Dependency]
        public IFirmwareProvider FirmwareProvider
        {
            get
            {
                // Lazy injection: when nothing is set yet, SystemManager.InjectServices fills the
                // members marked with Dependency. Because the field stays null after a failed
                // attempt, every later read tries injection again.
                if (firmwareProvider == null)
                {
                    // try to inject
                    try
                    {
                        SystemManager.InjectServices(this);
                    }
                    catch (ResolutionFailedException) // Thrown, if no instance of firmware provider is registered in container.
                    {
                        // The caller gets null instead of an exception, so Download's call to
                        // GetSetOfControlCodes depends on a provider being registered.
                        return null;
                    }
                }

                return this.firmwareProvider;
            }
            set
            {
                this.firmwareProvider = value;
            }
        }
        #endregion

        /// <summary>
        /// Assigned only in the constructor, and stays null when downloadCommunication is neither
        /// "OPCUA" nor "SFTP".
        /// </summary>
        private IServerDownload ServerDownload { get; }

        // current progress value
        private uint downloadProgress = 0;
        /// <summary>
        /// Holds "EASY OPC UA", "Ethernet NRT" or null. Every CommunicationHelper call receives it,
        /// and the polling loop compares it with "EASY OPC UA" to pick between reopening the active
        /// connection and a full close and reopen.
        /// </summary>
        private string ParameterCommunication { get; }

        // message to be displayed to the user
        private IMessageHandler message = null;
        /// <summary>
        /// Shared by SetMessage on the caller's thread and MessageHandling on the worker thread.
        /// Each access locks on the queue object itself.
        /// </summary>
        private readonly Queue<IMessageHandler> messageQueue = new Queue<IMessageHandler>();
        /// <summary>
        /// Download creates and starts a new worker thread on each call. Dispose and Disconnect
        /// abort it if it is still running.
        /// </summary>
        private Thread messageThread;
        /// <summary>
        /// Download sets this after the polling loop, and MessageHandling reads it to decide when
        /// to finish. Nothing in this class resets it to false.
        /// </summary>
        private bool stopWorker = false;

        ///<summary>
        /// Constructor
        ///</summary>
        ///<param name="parameterCommunication">The communication.</param> 
        ///<param name="downloadCommunication">The communication.</param> 
        public FirmwareDownloadDeviceServer(string parameterCommunication,
            string downloadCommunication)
        {
            // Only the two known channel names are kept. Any other value leaves
            // ParameterCommunication null.
            switch (parameterCommunication)
            {
                case "EASY OPC UA":
                    this.ParameterCommunication = parameterCommunication;
                    break;
                case "Ethernet NRT":
                    this.ParameterCommunication = parameterCommunication;
                    break;
            }

            switch (downloadCommunication)
            {
                case "OPCUA":
                    // The OPC UA transfer object is given the parameter channel name, which may be
                    // null here.
                    this.ServerDownload = new ServerDownloadOpcUa(this.ParameterCommunication);
                    break;
                case "SFTP":
                    this.ServerDownload = new ServerDownloadSftp2();
                    break;
            }

            // Only one of the two progress events is wired, chosen by the transfer object's mode.
            // Either the transfer reports absolute percentages, or it reports byte increments that
            // are added up.
            if (this.ServerDownload != null)
            {
                if (this.ServerDownload.UsePercentageProgress)
                {
                    this.ServerDownload.PercentageProgress += this.PercentageProgress;
                }
                else
                {
                    this.ServerDownload.IncrementProgress += this.IncrementProgress;
                }
            }
        }  // end of constructor
    
        /// <summary>
        /// Adds the reported increment to the running total. For example, a total of 10000 plus an
        /// increment of 4096 becomes 14096, which is sent as both arguments of ProgressChanged.
        /// </summary>
        private void IncrementProgress(object sender, long e)
        {
            this.CurrentProgress += (uint)e;
            if (this.ProgressChanged != null)
                this.ProgressChanged(this.CurrentProgress, this.CurrentProgress);
        }
        /// <summary>
        /// Replaces the total with the reported percentage instead of adding to it, which matches
        /// the 0 to 100 limits Download sets in percentage mode.
        /// </summary>
        private void PercentageProgress(object sender, int e)
        {
            this.CurrentProgress = (uint)e;
            if (this.ProgressChanged != null)
                this.ProgressChanged(this.CurrentProgress, this.CurrentProgress);
        }
        /// dispose all used resources when destructing
        public void Dispose()
        {
            // Closes the file channel first, then closes the parameter connection with the deep
            // flag set to true, then stops the message worker if it is still running.
            this.ServerDownload?.DisconnectServer();
            CommunicationHelper.CloseConnection(this.ParameterCommunication, this.Ip, true);
            if (messageThread != null)
                if (messageThread.IsAlive)
                    this.messageThread.Abort();
        }

        /// <summary>
        /// Running value behind the transfer progress: a byte count or a percentage, depending on
        /// the transfer mode. Download resets it to zero before the first file.
        /// </summary>
        private uint CurrentProgress { get; set; } = 0;
        public bool UsesBootLoaderCommunication { get; private set; } = false;

        /// <summary>
        /// Event to notify about a change of the progress limits.
        /// </summary>
        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        /// <summary>
        /// Event to notify about a change of the progress status.
        /// </summary>
        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        /// <summary>
        /// Event to notify about a new message.
        /// </summary>
        public event NewMessageEventHandler NewMsg;
        #region IFirmwareDownload (Members)   ####################################

        /// <summary>
        /// Get or Set the current DownloadProgress in Percent. Displays the actual progress in the gui form.
        /// </summary>
        public uint DownloadProgress
        {
            get
            {
                // Holds the device-reported programming percentage, kept apart from
                // CurrentProgress, which tracks the file transfer.
                return this.downloadProgress;
            }
            set
            {
                // The field is assigned before the event is raised, so ProgressChanged receives
                // the new value as both of its arguments.
                this.downloadProgress = value;

                // notify observers of model change
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(this.downloadProgress, value);
                }
            }
        }

        /// <summary>
        /// Get or Set the current message to be displayed to the user.
        /// </summary>
        public IMessageHandler Message
        {
            get
            {
                return this.message;
            }
            set
            {
                // A null message is stored but not published. Only non-null messages reach NewMsg.
                this.message = value;
                if (this.message != null)
                {
                    // notify observers of model change
                    try
                    {
                        // When the worker thread sets this, NewMsg handlers run on that thread
                        // while it holds the queue lock. A NullReferenceException from a handler
                        // is swallowed.
                        if (NewMsg != null)
                            this.NewMsg(this.message);
                    }
                    catch (NullReferenceException) { }
                }
            }   // end set
        }   // end of property Message


        /// <summary>
        /// Downloads the provided firmware to the device.
        /// </summary>
        /// <param name="firmware">Firmware to be downloaded.</param>
        /// <param name="timeouts">Dictionary of the timeouts to use. The dictionary may contain:
        /// - *ServerWriteTimeout* for write timeout in milliseconds on OPC UA classic server 
        /// - *ServerReadTimeout* for read timeout in milliseconds on OPC UA classic server
        /// - *ResetConnectionTimeout* timeout for connection opening after reset of the device in seconds. After the timeout the firmware download is interpreted as failed.
        /// </param>
        /// <param name="credentials">Credentials for device authentication.</param>
        /// <returns>Return flag indicating the success of the download.</returns>
        public bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null)
        {
            // The worker copies the caller's culture settings, so handlers it calls use the same
            // culture as the calling thread.
            this.messageThread = new Thread(MessageHandling) { CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture };
            this.messageThread.Start();

            // Check declaration of firmware whether it contains an external binary file
            IExternalBin externFirmware = firmware as IExternalBin;
            // Only firmware that implements IExternalBin can be sent. Any other firmware returns
            // false without setting LastError.
            if (externFirmware == null)
            {
                return false;
            }

            // Each timeout falls back to a default: the two server timeouts default to the
            // transfer object's values, and the reset connection timeout defaults to -1, which
            // means no limit. A key missing from the dictionary, or a null dictionary, keeps the
            // default.
            int serverWriteTimeout = this.ServerDownload.WriteTimeout;
            int serverWriteTimeOutFromDic;
            if ((timeouts != null) && timeouts.TryGetValue("ServerWriteTimeout", out serverWriteTimeOutFromDic))
            {
                serverWriteTimeout = serverWriteTimeOutFromDic;
            }

            int serverReadTimeout = this.ServerDownload.ReadTimeout;
            int serverReadTimeOutFromDic;
            if ((timeouts != null) && timeouts.TryGetValue("ServerReadTimeout", out serverReadTimeOutFromDic))
            {
                serverReadTimeout = serverReadTimeOutFromDic;
            }

            // Compared as seconds against the time since the last ResetConnection. Any value of
            // zero or below lets reconnection attempts continue until the form closes.
            int resetConnectionTimeout = -1;
            int resetConnectionTimeoutFromDic;
            if ((timeouts != null) && timeouts.TryGetValue("ResetConnectionTimeout", out resetConnectionTimeoutFromDic))
            {
                resetConnectionTimeout = resetConnectionTimeoutFromDic;
            }

            // Only external file lists are handled here. Firmware that carries a raw firmware file
            // is refused, again without setting LastError.
            if (externFirmware.RawFirmwareFile != null)
            {
                return false;
            }

            if (externFirmware.ListOfExternalFiles != null && externFirmware.ListOfExternalFiles.Any())
            {
                // The progress range is set before any data moves: 0 to 100 in percentage mode,
                // otherwise 0 to the total byte size, truncated to uint.
                if (this.ProgressLimitsChanged != null)
                {
                    if(this.ServerDownload.UsePercentageProgress)
                        this.ProgressLimitsChanged(0, 100, string.Empty);
                    else
                    {
                        this.ProgressLimitsChanged(0, (uint)externFirmware.TotalDataSize, string.Empty);
                        FirmwareLoaderStartUp.LogFile.WriteLogLine(99, 8, DateTime.Now, String.Format("Complete data size: {0} byte", externFirmware.TotalDataSize), 0, string.Empty);
                    }
                }
                // Listeners are reset to zero, and the running total is cleared so that totals
                // from an earlier call do not carry over.
                this.ProgressChanged?.Invoke(0, 0);
                this.CurrentProgress = 0;

                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, string.Format("Start transfer: {0}", DateTime.Now), 0, string.Empty);
                // Files go out in list order, and the first failing file ends the call with false.
                // Files written before the failure remain on the device.
                foreach (var file in externFirmware.ListOfExternalFiles)
                {
                    // A file whose checksum check failed stops the transfer before anything of
                    // that file is written.
                    if (!file.ChecksumCheck)
                    {
                        this.LastError = (int)FirmwareDownloadError.ChecksumError;
                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", this.LastError), this.LastError);
                        return false;
                    }

                    // Tracks the target folders already emptied for this archive, so each distinct
                    // folder is erased at most once per archive.
                    var folderPathsCreated = new List<string>();
                    // An archive with no entries does not take this branch. The archive file
                    // itself is then sent whole through WriteFileToServer below.
                    if(file.IsArchive && file.ArchiveFiles.Any())
                    {
                        foreach (var folder in file.ArchiveFiles)
                        {
                            // Entries with an empty path and entries marked as the firmware root
                            // are written without erasing their folder first.
                            if (!string.IsNullOrEmpty(folder.ArchiveFilePath) && !folder.IsFirmwareRoot && !folderPathsCreated.Contains(folder.ArchiveFilePath))
                            {
                                if (ServerDownload.EraseFolder("/tmp/tmp.firmware", folder.ArchiveFilePath, serverWriteTimeout, true))
                                {
                                    // A path is recorded only when the erase succeeds, so a failed
                                    // erase is tried again for the next entry in the same folder.
                                    // The entry is still written either way.
                                    folderPathsCreated.Add(folder.ArchiveFilePath);
                                    FirmwareLoaderStartUp.LogFile.WriteLogLine(99, 8, DateTime.Now, "Empty folder: " + folder.ArchiveFilePath, 0, string.Empty);
                                }
                            }

                            var dataStream = folder.MemoryDataStream;
                            // A missing in-memory stream for an entry counts as a read error and
                            // stops the transfer.
                            if (dataStream == null)
                            {
                                this.LastError = (int)FirmwareDownloadError.MemoryError; // Reading error
                                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "No data for file: {0}", folder.ArchiveFileName), this.LastError);
                                return false;
                            }

                            FirmwareLoaderStartUp.LogFile.WriteLogLine(99, 8, DateTime.Now, string.Format("{0}: {1} byte", folder.ArchiveFileName, dataStream.Length), 0, string.Empty);
                            
                            // Entries are written from memory into their own folders under the
                            // same target root as the single files. The stream is closed and
                            // disposed on both the failure and the success path.
                            if (!this.ServerDownload.WriteMemoryDataToServer(dataStream, "/tmp/tmp.firmware", folder.ArchiveFilePath, folder.ArchiveFileName, serverWriteTimeout, FirmwareLoaderStartUp.LogFile))
                            {
                                // The error code reflects the transfer channel in use: the OPC UA
                                // code when DownloadCommunication is "OPCUA", and the SFTP code
                                // otherwise.
                                this.LastError = ServerDownload.DownloadCommunication == "OPCUA" ? (int)FirmwareDownloadError.OpcUa : (int)FirmwareDownloadError.SFtp;
                                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Error during file transfer: {0}", folder.ArchiveFileName), this.LastError);
                                Main.DownloadWarning = false;
                                dataStream.Close();
                                dataStream.Dispose();
                                return false;
                            }
                            dataStream.Close();
                            dataStream.Dispose();
                        }

                        // Skips the single-file write and the byte count below. Archive entries
                        // add nothing to CurrentProgress here, so their progress comes only from
                        // the handlers wired in the constructor.
                        continue;
                    }

                    // An empty file, which the OPC UA transfer does not send, is left to the device's check.
                    if (!this.ServerDownload.WriteFileToServer("/tmp/tmp.firmware", file.File.FullName, serverWriteTimeout, FirmwareLoaderStartUp.LogFile) && file.File.Length > 0)
                    {
                        this.LastError = ServerDownload.DownloadCommunication == "OPCUA" ? (int)FirmwareDownloadError.OpcUa : (int)FirmwareDownloadError.SFtp;
                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Error during file transfer: {0}", file.File.FullName), this.LastError);
                        Main.DownloadWarning = false;
                        return false;
                    }
                    // After each single file, its length is added to the total. For example, files
                    // of 2000 and 3000 bytes bring the total to 2000 and then 5000, matching the
                    // TotalDataSize limit when those are all the files.
                    this.CurrentProgress += (uint)file.File.Length;
                    if (this.ProgressChanged != null)
                        this.ProgressChanged(this.CurrentProgress, this.CurrentProgress);
                }

                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, string.Format("End transfer: {0}", DateTime.Now), 0, string.Empty);
                // Queued rather than raised directly, so the worker thread publishes the success
                // message.
                this.SetMessage(new MessageHandler(35, MessageQualityTypes.Success, string.Format(CultureInfo.InvariantCulture, FirmwareLoaderInfo.Info_0035), 0));

            }
            else
            {
                // An empty or missing file list counts as a read error.
                this.LastError = (int)FirmwareDownloadError.MemoryError; // Reading error
                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "No data to send"), this.LastError);
                Main.DownloadWarning = false;
                return false;
            }

            // The file channel is closed before the device is told to install, because only the
            // parameter channel is used from here on.
            this.ServerDownload.DisconnectServer();

            Main.DownloadWarning = false;

            // Start programming of the firmware on the device
            if (this.ProgressLimitsChanged != null)
            {
                // The progress range switches to 0 to 100 for the device's installation stage,
                // with a new caption for the user.
                this.ProgressLimitsChanged(0, 100, Resources.FirmwareDownloadDeviceServer_Download_Update_of_the_firmware_and_activation_by_automatic_restart_);
            }

            this.DownloadProgress = 0;

            string alternativeStatusParameter = string.Empty;
            // The set named "InternalDeviceProgramming" must include "StatusProgramming" for the
            // polling loop to run. "StartProgramming" and "StatusProcess" are looked up only when
            // the device reports 0 and 4.
            IDictionary<string, IRawCodeDescription> startProgrammingControlCodes = this.FirmwareProvider.GetSetOfControlCodes(firmware, "InternalDeviceProgramming", alternativeStatusParameter);

            // stop ends the loop, and connected records whether the device has reported
            // programming progress. reset means the parameter connection is down and must be
            // reopened. communicationInterrupted marks that it came back after a reset, and
            // firstReset limits the initial settling wait to the first reset.
            bool stop = false;
            bool reset = false;
            bool connected = false;
            bool communicationInterrupted = false;
            bool firstReset = true;
            // Starts at 99 so that the first status reading is logged, unless the device happens
            // to report 99.
            byte lastDeviceResult = 99;
            var startTime = DateTime.Now;

            // When the control codes lack a status parameter, or the connection below fails to
            // open, the whole installation stage is skipped and the method returns false, because
            // connected and stop both stay false.
            if (startProgrammingControlCodes != null
                && startProgrammingControlCodes.ContainsKey("StatusProgramming"))
            {
                OpcUaError resultOpen;
                if (CommunicationHelper.OpenConnection(this.ParameterCommunication, this.Ip, out resultOpen, credentials))
                {
                    // Set once the start command has been written. Most status values are judged
                    // differently before and after this point.
                    bool handshakeStart = false;
                    do
                    {
                        // Reconnect branch: while reset is set, each pass tries to reopen the
                        // connection instead of reading the status.
                        if (reset)
                        {
                            if (firstReset)
                            {
                                // Initial wait for the reset, the new parameter set has not instantly been set
                                int waittime = 1500;
                                int waittimeFromDic;
                                if ((timeouts != null) && timeouts.TryGetValue("ResetTimeout", out waittimeFromDic))
                                {
                                    waittime = waittimeFromDic;
                                }

                                // The ResetTimeout key overrides this 1500 ms wait. It runs only
                                // on the first reset of this call.
                                Thread.Sleep(waittime);
                                firstReset = false;
                            }

                            // Communication is gone 
                            if (this.ParameterCommunication != "EASY OPC UA")
                            {
                                // Try to reconnect with graded timeouts
                                reset = !CommunicationHelper.OpenConnection(this.ParameterCommunication, this.Ip, out resultOpen, credentials);
                            }
                            else
                            {
                                // On the "EASY OPC UA" channel the existing connection is
                                // reopened, with a one-second pause after each failed attempt
                                // before the loop tries again.
                                reset = !CommunicationHelper.ReOpenActiveConnection(this.ParameterCommunication, this.Ip);
                                if (reset)
                                {
                                    Thread.Sleep(1000);
                                }
                            }

                            string logMessage = string.Format(CultureInfo.InvariantCulture, "Try open connection after reset: {0} - {1}", reset, resultOpen?.GetErrorMessage());
                            FirmwareLoaderStartUp.LogFile.WriteLogLine(99, 8, DateTime.Now, logMessage, 0, string.Empty);

                            // After a successful reopen, polling resumes on the next pass, and the
                            // flag lets a later status of zero count as completion.
                            if (!reset)
                            {
                                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(12, "Communication restored", 86, string.Empty);
                                communicationInterrupted = true;
                                if (this.ProgressLimitsChanged != null)
                                {
                                    this.ProgressLimitsChanged(0, 100, Resources.FirmwareDownloadDeviceServer_Download_Reconnect_device_);
                                }
                            }
                            else
                            {
                                if (resetConnectionTimeout > 0)
                                {
                                    // For example, with ResetConnectionTimeout set to 120, a
                                    // reconnect still failing more than 120 seconds after the last
                                    // ResetConnection ends the loop with ReconnectTimeout.
                                    if ((DateTime.Now - startTime).TotalSeconds > resetConnectionTimeout)
                                    {
                                        this.LastError = (int)FirmwareDownloadError.ReconnectTimeout;
                                        connected = false;
                                        stop = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // wait a little bit
                            Thread.Sleep(200); 
                            // The status is polled about every 200 ms, plus the time the read
                            // takes.
                            var result = CommunicationHelper.ReadSingleParameter(this.ParameterCommunication, this.Ip, startProgrammingControlCodes["StatusProgramming"], FirmwareLoaderStartUp.LogFile);

                            if (result.HasError)
                            {
                                try
                                {
                                    // A read error after the device has reported progress is taken
                                    // as the device restarting. The connection is closed and the
                                    // loop switches to reconnecting instead of failing.
                                    if (connected && !reset)
                                    {
                                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(12, "Communication lost", 85, string.Empty);
                                            
                                        bool deep = this.ParameterCommunication != "EASY OPC UA";
                                        this.ResetConnection(timeouts, deep);

                                        // The reconnect timeout is measured from this moment.
                                        startTime = DateTime.Now;

                                        reset = true;
                                        // In a do-while loop, continue goes to the loop condition,
                                        // so a closed form still ends the loop.
                                        continue;
                                    }                                            

                                    // A read error before any progress was reported counts as a
                                    // failed status read and stops the loop.
                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Internal device programming failed {0}", result.ErrorObject), 0);
                                    this.LastError = (int)FirmwareDownloadError.ReadStatusFailed;
                                }
                                catch (Exception)
                                {
                                    this.LastError = (int)FirmwareDownloadError.ReadStatusFailed;
                                }
                                connected = false;
                                stop = true;
                            }
                            else
                            {
                                try
                                {
                                    // A status value that is not numeric, or outside 0 to 255,
                                    // makes Convert.ToByte throw. The outer catch turns that into
                                    // InternalProgramming and stops the loop.
                                    byte deviceResult = Convert.ToByte(result.ResultObject, CultureInfo.InvariantCulture);

                                    if (lastDeviceResult != deviceResult)
                                    {
                                        // Log only changes of the result values
                                        lastDeviceResult = deviceResult;
                                        string deviceResultMessage = string.Format(CultureInfo.InvariantCulture, "Download chain result = {0}", deviceResult);
                                        FirmwareLoaderStartUp.LogFile.WriteLogLine(99, 8, DateTime.Now, deviceResultMessage, 0, string.Empty);
                                    }

                                    // Status values: 0 is idle or done, 1 and 2 keep polling, 4 is
                                    // a device error, and 20 to 100 is progress. Anything above
                                    // 100 is looked up as a device error code, and other values
                                    // are unexpected.
                                    switch (deviceResult)
                                    {
                                        case 0:
                                            // The first zero after opening triggers the start
                                            // command. If the set has no "StartProgramming" entry,
                                            // nothing is written and polling just continues.
                                            if (!handshakeStart)
                                            {
                                                IRawCodeDescription startProgramming;
                                                if (startProgrammingControlCodes.TryGetValue("StartProgramming", out startProgramming))
                                                {
                                                    if (CommunicationHelper.WriteSingleParameter(this.ParameterCommunication, this.Ip, startProgramming))
                                                    {
                                                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(12, "Start check of transmitted data", 81, string.Empty);
                                                        this.SetMessage(new MessageHandler(81, MessageQualityTypes.Success, string.Format(CultureInfo.InvariantCulture, FirmwareLoaderInfo.Info_0081), 0));
                                                            
                                                        // From here on, zero, 1 and progress values are read
                                                        // as the answer to the start command rather than as
                                                        // unexpected values.
                                                        handshakeStart = true;
                                                        // This is intialization code so that form OSLoader shows buttons. 
                                                        SetMessage(new MessageHandler(1000, MessageQualityTypes.Areyousure, string.Empty, 0));
                                                    }
                                                    else
                                                    {
                                                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, "Error starting internal device programming", (int)FirmwareDownloadError.InternalProgramming);
                                                        this.LastError = (int)FirmwareDownloadError.InternalProgramming;
                                                        // A failed start command closes the parameter
                                                        // connection and returns false at once.
                                                        CommunicationHelper.CloseConnection(this.ParameterCommunication, this.Ip, true);
                                                        return false;
                                                    }
                                                }
                                            } else if (communicationInterrupted)
                                            {
                                                // A zero after the post-reset reconnect means
                                                // installation finished. connected still holds true
                                                // from the earlier progress values, so the method
                                                // returns true.
                                                this.DownloadProgress = 100;
                                                stop = true;
                                            }
                                            else
                                            {
                                                // A zero after the handshake with no reset in
                                                // between is only logged on the OPC UA transfer
                                                // channel, and polling goes on. On SFTP it ends the
                                                // loop as a failure.
                                                if (this.ServerDownload.DownloadCommunication == "OPCUA")
                                                {
                                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), 82, Convert.ToString(FirmwareDownloadError.OpcUaClassicProgramming, CultureInfo.InvariantCulture));
                                                }
                                                else
                                                {
                                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), (int)FirmwareDownloadError.OpcUaClassicProgramming);
                                                    this.LastError = (int)FirmwareDownloadError.OpcUaClassicProgramming;
                                                    connected = false;
                                                    stop = true;
                                                }
                                            }

                                            break;
                                        case 1:
                                            // Status 1 is accepted only after the handshake.
                                            // Before it, 1 stops the loop with an error.
                                            if (!handshakeStart)
                                            {
                                                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), (int)FirmwareDownloadError.OpcUaClassicProgramming);
                                                this.LastError = (int)FirmwareDownloadError.OpcUaClassicProgramming;
                                                connected = false;
                                                stop = true;
                                            }
                                            // default is error behaviour so we have to check earlier on
                                            // check if handshake is already done
                                            break;
                                        // Status 2 is accepted at any stage and simply keeps
                                        // polling.
                                        case 2:
                                            break;
                                        case 4:
                                            // Error occurred
                                            var classicStatus = CommunicationHelper.ReadSingleParameter(
                                                this.ParameterCommunication, 
                                                this.Ip,
                                                startProgrammingControlCodes["StatusProcess"],
                                                FirmwareLoaderStartUp.LogFile);

                                            // For the device error status, the "StatusProcess"
                                            // parameter is read to give the log a detailed reason.
                                            // LastError becomes the critical code if that read
                                            // fails, and DeviceProgramming if it succeeds.
                                            if (classicStatus.HasError)
                                            {
                                                try
                                                {
                                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Internal device programming failed {0}", classicStatus.ErrorObject), (int)FirmwareDownloadError.OpcUaClassicCritical);
                                                    this.LastError = (int)FirmwareDownloadError.OpcUaClassicCritical;
                                                }
                                                catch (Exception)
                                                {
                                                    this.LastError = (int)FirmwareDownloadError.OpcUaClassicCritical;
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(12, string.Format(CultureInfo.InvariantCulture, "Device status of internal programming: {0}", Convert.ToString(classicStatus.ResultObject, CultureInfo.InvariantCulture)), 82, Convert.ToString(classicStatus.ResultObject, CultureInfo.InvariantCulture));
                                                    this.LastError = (int)FirmwareDownloadError.DeviceProgramming;
                                                }
                                                catch (Exception)
                                                {
                                                    this.LastError = (int)FirmwareDownloadError.DeviceProgramming;
                                                }
                                            }

                                            // Try to upload a local file from device
                                            var logFile = new FileInfo(FirmwareLoaderStartUp.LogFile.LogFilePath);
                                            // The device log is copied next to the local log file,
                                            // with dots in the address replaced by underscores in
                                            // the file name. The loop ends with failure whether or
                                            // not the copy works.
                                            var uploadDeviceLogFileName = this.TryUploadOfDeviceLog(logFile.Directory.FullName, this.Ip.Replace('.', '_'), serverReadTimeout);
                                            if (!string.IsNullOrEmpty(uploadDeviceLogFileName))
                                            {
                                                try
                                                {
                                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(12, string.Format(CultureInfo.InvariantCulture, "Upload device log file: {0}", uploadDeviceLogFileName), 84, uploadDeviceLogFileName);
                                                }
                                                catch (Exception) { }
                                            }
                                            
                                            connected = false;
                                            stop = true;
                                            break;
                                        case 20: 
                                        case 40:
                                        case 60:
                                        case 80: 
                                        case 100:
                                        {
                                            // Progress steps 20, 40, 60, 80 and 100 are passed on
                                            // as the percentage shown, and mark the device as
                                            // connected.
                                            this.DownloadProgress = deviceResult;
                                            
                                            connected = true;
                                            
                                            // Progress reported before the start command was
                                            // written is unexpected and ends the loop as a
                                            // failure.
                                            if (!handshakeStart)
                                            {
                                                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, 
                                                    string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), 
                                                    (int)FirmwareDownloadError.OpcUaClassicProgramming);
                                                this.LastError = (int)FirmwareDownloadError.OpcUaClassicProgramming;
                                                connected = false;
                                                stop = true;
                                                continue;
                                            }
                                            
                                            // Any step below 100 keeps polling. Only 100 leads on
                                            // to the restart handling.
                                            if (100 !=  deviceResult)  // not 100%
                                            {
                                                continue;
                                            }
                                            
                                            // At 100 the device is expected to restart: the
                                            // connection is closed, the reconnect timer starts,
                                            // and the next passes try to reconnect. A later zero
                                            // then completes the download.
                                            bool deep = this.ParameterCommunication != "EASY OPC UA";
                                            this.ResetConnection(timeouts, deep);

                                            startTime = DateTime.Now;

                                            reset = true;
                                            break;
                                        }

                                        default:
                                            // Values from 21 to 99 that are not one of the listed
                                            // steps are still shown as progress, and they fail
                                            // only before the handshake. Unlike the listed steps,
                                            // they do not set connected.
                                            if (deviceResult > 20 && deviceResult < 100)
                                            {
                                                DownloadProgress = deviceResult;
                                                if (!handshakeStart)
                                                {
                                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), (int)FirmwareDownloadError.OpcUaClassicProgramming);
                                                    this.LastError = (int)FirmwareDownloadError.OpcUaClassicProgramming;
                                                    connected = false;
                                                    stop = true;
                                                }
                                            }
                                            else
                                            {
                                                // Status 3, values 5 to 19 other than the cases
                                                // above, and anything over 100 all end the loop as a
                                                // failure.
                                                connected = false;
                                                stop = true;
                                                if(deviceResult > 100)
                                                {
                                                    // try querry the sub code error
                                                    DeviceParameterErrorLookUp def = new DeviceParameterErrorLookUp();
                                                    // For values over 100, the status parameter's code
                                                    // and subcode pick a device-specific error. If a
                                                    // specific error is found, it replaces the generic
                                                    // code below.
                                                    FirmwareDownloadError deviceError = def.GetErrorForParameterSelectListValue(startProgrammingControlCodes["StatusProgramming"].Code, startProgrammingControlCodes["StatusProgramming"].SubCode, deviceResult);

                                                    if(deviceError != FirmwareDownloadError.NoError)
                                                    {
                                                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), (int)deviceError);
                                                        this.LastError = (int)deviceError;
                                                        // Leaves the switch, keeping the device-specific
                                                        // code in LastError and skipping the generic error
                                                        // below.
                                                        break;
                                                    }
                                                }

                                                // out of range
                                                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, string.Format(CultureInfo.InvariantCulture, "Unexpected value: {0}", deviceResult), (int)FirmwareDownloadError.OpcUaClassicProgramming);
                                                this.LastError = (int)FirmwareDownloadError.OpcUaClassicProgramming;
                                            }

                                            break;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Covers any exception during evaluation, including a failed
                                    // conversion of the status value or a missing "StatusProcess"
                                    // entry.
                                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, "Error starting internal device programming", (int)FirmwareDownloadError.InternalProgramming);
                                    this.LastError = (int)FirmwareDownloadError.InternalProgramming;
                                    connected = false;
                                    stop = true;
                                }
                            }
                        }

                    } while (!stop && !Main.SignalFormClosed);

                    // The parameter connection is closed once the loop ends, whether it ended by
                    // stop or by the form closing.
                    CommunicationHelper.CloseConnection(this.ParameterCommunication, this.Ip, true);
                }
            }


            // When the form closed during polling, the file channel is disconnected here as well.
            if (Main.SignalFormClosed)
            {
                this.ServerDownload.DisconnectServer();
            }

            if (this.messageThread != null)
                if (this.messageThread.IsAlive)
                {
                    // The worker is asked to finish and is given up to one second. It stops early
                    // once the queue is empty, so messages still queued after that may not be
                    // published.
                    this.stopWorker = true;
                    this.messageThread.Join(1000);
                }
            // Returns true only when the loop ended through stop while connected was still set.
            // That holds on the post-reset zero after progress, and in the OPC UA case of a zero
            // after the handshake. Every error path clears connected first, and leaving through a
            // closed form leaves stop false.
            return connected & stop;
        }

        /// <summary>
        /// Returns the local file name of the copied device log, or an empty string when the device
        /// supplied no file or the copy does not exist afterwards.
        /// </summary>
        private string TryUploadOfDeviceLog(string logFolderPath, string logNameTag, int readTimeout)
        {
            // Waits one second before reading, giving the device time after it reports the error.
            Thread.Sleep(1000);
            var deviceLogFile = this.ServerDownload.ReadFileFromServer("/tmp/tmp.firmwarelog", "firmwarelogfile", readTimeout, FirmwareLoaderStartUp.LogFile);
            if (deviceLogFile == null)
            {
                return string.Empty;
            }

            // The name combines the log time stamp, the tag passed in and a fixed "_dev.log"
            // ending, so logs from different devices and runs do not clash.
            var deviceLogFileName = $"{OldStyleLogFile.GetTimeStringFormat()}_{logNameTag}_dev.log";
            // Overwrites any local file of the same name.
            var desitnationDeviceLogFile = deviceLogFile.CopyTo(new DiskFile(Path.Combine(logFolderPath, deviceLogFileName)), true);
            if(desitnationDeviceLogFile.Exists)
            {
                return deviceLogFileName;
            }

            return string.Empty;
        }

		/// <summary>
		/// Prepares for a device restart: it signals listeners, closes the parameter connection,
		/// then waits before the caller starts reconnecting.
		/// </summary>
		private void ResetConnection(IDictionary<string, int> timeoutDictionary, bool deep)
        {
            // Zero limits are sent with this fixed text as the caption, and listeners receive the
            // string unchanged.
            this.ProgressLimitsChanged?.Invoke(0, 0, "4BEC8C7D-C1CA-4389-BF9E-F23D5F3DC4D4");

            // A deep close is requested for every channel except "EASY OPC UA", which the polling
            // loop later reopens as the active connection.
            CommunicationHelper.CloseConnection(this.ParameterCommunication, this.Ip, deep);

            // BeforeResetTimeout in the timeouts dictionary overrides this 1000 ms wait.
            int waittime = 1000;
            int waittimeFromDic;
            if ((timeoutDictionary != null) && timeoutDictionary.TryGetValue("BeforeResetTimeout", out waittimeFromDic))
            {
                waittime = waittimeFromDic;
            }

            Thread.Sleep(waittime);
        }

        /// <summary>
        /// Gets the last error occured during the download process.
        /// </summary>
        public int LastError { get; private set; } = 0;

        /// <summary>
        /// Stops the message worker if it is running, then closes the file channel. The parameter
        /// connection stays open, and the result is always true.
        /// </summary>
        public bool Disconnect()
        {
            if (this.messageThread != null)
                if (this.messageThread.IsAlive)
                    this.messageThread.Abort();

            this.ServerDownload.DisconnectServer();
            return true;
        }

        /// <summary>
        /// Gets the ip address of the connected device
        /// </summary>
        private string Ip { get; set; }

        /// <summary>
        /// Connects the device under flashing
        /// </summary>
        /// <param name="communicationType">Communication type of the device under flashing</param>
        /// <param name="ipAddress">IpAddress of the device under flashing</param>
        /// <param name="path">Path of the device under flashing</param>
        /// <param name="user">User name</param>
        /// <param name="authenticationObject">Credentials for device connection</param>
        /// <param name="additionalData">Additional data which may be needed for establishing a device connection</param>
        /// <returns>Connection results</returns>
        public IResult<IDictionary<ConnectionResultType, object>> Connect(string communicationType, string ipAddress, string path, string user,
                              IAuthenticationObject authenticationObject, ReadOnlyCollection<byte> additionalData)
        {
            // Stays zero for OPC UA. SFTP takes its port from the authentication object.
            int port = 0;

            switch (communicationType)
            {
                case "OPCUA":
                    // The address is stored before the connection attempt, so Download and Dispose
                    // use it even when the attempt fails.
                    Ip = ipAddress;
                    break;
                case "SFTP":
                    Ip = ipAddress;
                    // SFTP needs an authentication object for its port. Without one, the call
                    // returns OswlNoConnection without trying to connect.
                    if (authenticationObject == null)
                        return new Result<IDictionary<ConnectionResultType, object>>(null, FirmwareDownloadError.OswlNoConnection);
                    port = authenticationObject.Port;
                    break;
                default:
                    // Any other communication type is refused without touching the file channel.
                    return new Result<IDictionary<ConnectionResultType, object>>(null, FirmwareDownloadError.OswlNoConnection);
            }

            // The transfer object chosen in the constructor makes the attempt, using its own
            // connect timeout, whatever type was passed here.
            if (ServerDownload.ConnectServer(ipAddress, port, user, authenticationObject, ServerDownload.ConnectTimeout, FirmwareLoaderStartUp.LogFile))
            {
                // A successful result carries the address, the user name and the authentication
                // object. The version string is left null.
                Dictionary<ConnectionResultType, object> resultValues = new Dictionary<ConnectionResultType, object>
                {
                    { ConnectionResultType.IpAddress, ipAddress },
                    { ConnectionResultType.User, user },
                    { ConnectionResultType.SshPort, authenticationObject },
                    { ConnectionResultType.VersionString, null }
                };

                return new Result<IDictionary<ConnectionResultType, object>>(resultValues, null);
            }
            
            // A failed OPC UA connect gets its own error code. Other failures report
            // OswlNoConnection.
            if(communicationType == "OPCUA")
            {
                
                return new Result<IDictionary<ConnectionResultType, object>>(null, FirmwareDownloadError.OpcUAClassicConnectFailed);
            }

            return new Result<IDictionary<ConnectionResultType, object>>(null, FirmwareDownloadError.OswlNoConnection);
        }
        #endregion

        #region Message handling
        /// <summary>
        /// Takes the queued messages one by one and publishes them until the worker is stopped.
        /// </summary>
        protected void MessageHandling()
        {
            // Counts the messages published after stopWorker was set. The loop ends after the
            // fifth one, even if more are still queued.
            int waitAfterStop = 0;
            do
            {
                if (this.messageQueue == null)
                {
                    return;
                }

                try
                {
                    lock (this.messageQueue)
                    {
                        // The emptiness check is done under the lock. The continue skips the
                        // dequeue, and the thread waits briefly instead of spinning, with the lock
                        // released meanwhile so that SetMessage is not held up.
                        if (this.messageQueue.Count == 0)
                        {
                            // With the queue empty and a stop requested, the worker leaves the
                            // loop at once.
                            if (this.stopWorker)
                            {
                                break;
                            }

                            // SetMessage never pulses the queue, so each wait lasts the full 10 ms
                            // before the queue is checked again.
                            Monitor.Wait(this.messageQueue, 10);
                            continue;
                        }
                    }
                }
                catch (Exception) { }
                try
                {
                    // Each pass that reaches a dequeue after a stop counts toward the limit of
                    // five.
                    if (this.stopWorker)
                    {
                        waitAfterStop++;
                    }
                    // Yields the rest of the time slice before taking the lock again.
                    Thread.Sleep(0);

                    lock (this.messageQueue)
                    {
                        // Going through the Message property raises NewMsg on this worker thread,
                        // while the queue lock is still held.
                        this.Message = this.messageQueue.Dequeue();
                    }
                }
                catch (System.InvalidOperationException)
                { //"Queue empty"
                }
            } while (waitAfterStop < 5);
        }

        /// <summary>
        /// Adds the given message in an queue to smooth the transition between several message
        /// </summary>
        /// <param name="messageHandler">The new message to be displayed</param>
        private void SetMessage(MessageHandler messageHandler)
        {
            // Drops a message when an equal one is still waiting, using the queue's default
            // equality for MessageHandler. Otherwise it appends the message for the worker to
            // publish in order.
            if(this.messageQueue == null)
            {
                return;
            }

            lock (messageQueue)
            {
                // Only messages still waiting count. A message the worker has already published
                // can be queued again.
                if (messageQueue.Contains(messageHandler))
                    return;
            }

            lock(this.messageQueue)
            {
                messageQueue.Enqueue(messageHandler);
            }
        }
        #endregion
    }
}
