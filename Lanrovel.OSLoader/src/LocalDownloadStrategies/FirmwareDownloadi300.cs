/*
 * Loads firmware images into a device through a boot protocol, covering an Option Unit, its EEPROM
 * and an FPGA according to a selection bit mask. Connect picks and opens a communication adapter.
 * Download then configures the firmware object, starts communication, checks the device's identity
 * against the images and runs an ordered list of program and restart steps. Disconnect stops the
 * worker and closes the adapter. Status messages go into one queue, shared with BootProtocol8400
 * and MultipleControllerHelper, which a worker thread started in the constructor drains into
 * NewMsg events, while protocol progress becomes cumulative ProgressChanged events.
 */
#region Usings
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.Engineering.Firmware.Contracts.Model;
#endregion


namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// Boot protocol firmware download.
    /// </summary>
    [CLSCompliant(false)]
    public class FirmwareDownloadi300 : IFirmwareDownload, IDisposable, IFirmwareDownloadConnect8400
    {
        #region Fields
        /// <summary>
        /// Chosen and opened by Connect. Every protocol call in Download and its helpers goes
        /// through it, and Disconnect closes it, so Connect must run before Download.
        /// </summary>
        private IBootProtocolCommunicationAdapter ftdiAdapter;
        /// <summary>
        /// Built anew by each Download call around the firmware object and the message queue.
        /// ClearMessages and CleanUp use it, so they are only called after Download has created it.
        /// </summary>
        private BootProtocol8400 bp8400;
        /// <summary>
        /// One queue is written by SetMessage, and also by BootProtocol8400 and
        /// MultipleControllerHelper, which receive this same instance. The worker thread reads it.
        /// Enqueue and dequeue both lock on the queue object itself.
        /// </summary>
        private readonly Queue<IMessageHandler> messageQueue = new Queue<IMessageHandler>();
        private readonly Thread messageThread;
        /// <summary>
        /// Set by Disconnect to ask MessageHandling to finish. The worker then returns as soon as
        /// the queue is empty, or after five more dequeues.
        /// </summary>
        private bool stopWorker = false;
        /// <summary>
        /// Key/value pairs read from CommSettings.txt by GetCommSettings at the start of each
        /// Download. Only "BaudrateDownload" and "BlockSize" are consulted.
        /// </summary>
        private readonly IDictionary<string, object> commSettings = new Dictionary<string, object>();
        /// <summary>
        /// Sum of the sizes of images already programmed. DownloadProgress adds it to the
        /// protocol's per-image progress, so the reported value keeps rising across several images.
        /// </summary>
        private uint progressOffset;
        private uint downloadProgress;
        /// <summary>
        /// Last message handed over by the worker; assigning it through Message raises NewMsg.
        /// </summary>
        private IMessageHandler message;
        /// <summary>
        /// PtHwInfo address read from the Option Unit's address table in GetCheckHwInfo. The EEPROM
        /// readback in Download starts 1024 bytes above it.
        /// </summary>
        private uint startEeprom;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareDownloadi300" /> class.
        /// </summary>
        public FirmwareDownloadi300()
        {
            // The worker copies the caller's culture, so any culture-dependent formatting on that
            // thread matches the caller, and it runs below normal priority. It is a foreground
            // thread, so Disconnect or Dispose is what ends it.
            this.messageThread = new Thread(this.MessageHandling)
            {
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
                Priority = ThreadPriority.BelowNormal
            };
            // Starting the worker here lets SetMessage be used at once. The queue field is
            // initialized before the constructor body runs, so it exists when the worker first
            // reads it.
            this.messageThread.Start();

        }
        #endregion

        #region IFirmwareDownload Members

        /// <summary>
        /// Connects the specified serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>
        /// true, if successful
        /// </returns>

        public bool Connect(string serialNumber)
        {
            bool retVal = false;

            // Serial numbers beginning with this fixed prefix, compared without regard to case,
            // get UsbOnboardAdapter; any other value gets FtdiAdapter. The whole string, prefix
            // included, is then passed to Open.
            if (serialNumber.StartsWith("{40EEA1EB-EF67-4D6A-AB0B-8BB588598704}", StringComparison.OrdinalIgnoreCase))
            {
                this.ftdiAdapter = new UsbOnboardAdapter();
            }
            else
            {
                this.ftdiAdapter = new FtdiAdapter();
            }

            // True means only that the adapter opened; no protocol traffic happens until Download.
            if (this.ftdiAdapter.Open(serialNumber) == ErrorCodes.Ok)
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Gets a value indicating whether this strategy uses boot loader communication.
        /// </summary>
        public bool UsesBootLoaderCommunication
        {
            get { return true; }
        }

        /// <summary>
        /// Occurs when progress limits have been changed.
        /// </summary>
        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        /// <summary>
        /// Occurs when changed.
        /// </summary>
        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        /// <summary>
        /// Gets or sets the download progress.
        /// </summary>
        /// <value>
        /// The download progress.
        /// </value>
        public uint DownloadProgress
        {
            get { return this.downloadProgress; }
            set
            {
                // The stored value is the offset plus the incoming value, and the event gets both:
                // the cumulative figure first and the raw per-image figure second. Example: after
                // a 4000-byte image, progressOffset is 4000, so a protocol progress of 250 on the
                // next image stores and reports 4250 alongside 250.
                this.downloadProgress = value + this.progressOffset;
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(this.downloadProgress, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <param name="messageHandler">The message.</param>
        private void SetMessage(MessageHandler messageHandler)
        {
            if (this.messageQueue == null) return;
            // A handler equal to one still waiting in the queue is dropped, so a repeated message
            // is not queued twice while the first copy is pending. This check runs before the lock
            // is taken.
            if (this.messageQueue.Contains(messageHandler)) return;

            // Locks the same object that MessageHandling locks around Dequeue, so enqueue and
            // dequeue do not interleave.
            lock (this.messageQueue)
            {
                this.messageQueue.Enqueue(messageHandler);
            }
        }

        /// <summary>
        /// Occurs when a New Message.
        /// </summary>
        public event NewMessageEventHandler NewMsg;

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public IMessageHandler Message
        {
            get
            {
                return this.message;
            }
            set
            {
                // The value is stored before the event is raised, so a handler that reads Message
                // sees the new value. A null value is stored but raises no event.
                this.message = value;
                if (this.message != null)
                {
                    if (this.NewMsg != null)
                    {
                        // Handlers run on the worker thread, which calls this setter from
                        // MessageHandling. A NullReferenceException thrown by a handler is
                        // swallowed so the worker keeps going. Other exceptions are not caught
                        // here.
                        try
                        {
                            NewMsg.Invoke(this.message);
                        }
                        catch (NullReferenceException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the specified firmware.
        /// </summary>
        /// <param name="firmware">The specific firmware.</param>
        /// <param name="timeouts">The timeouts of the connection.</param>
        /// <param name="credentials">The credentials needed for the restart</param>
        /// <returns>
        /// true, if successful
        /// </returns>
        [ContractVerification(false)]
        public bool Download(IFirmware firmware,
                             Dictionary<string, int> timeouts,
                             Engineering.Communication.Contracts.Model.Credentials credentials = null)
        {
            // Settings are reloaded on every call, so edits to the file take effect on the next
            // download. If the file is missing, the baud rate and block size stay as the firmware
            // object has them.
            GetCommSettings();
            // Only IFirmwarei300 images are handled. Anything else fails with -20 before any
            // device traffic.
            var fw = firmware as IFirmwarei300;
            if (fw == null)
            {
                this.LastError = -20;
                return false;
            }

            SetMessage(new MessageHandler(
                0,
                MessageQualityTypes.LoggingOnly,
                string.Format(CultureInfo.InvariantCulture, "i400/i500 file: {0}", fw.FullFileName),
                99));

            int timeout;
            // TryGetValue sets timeout to 0 when the key is missing, so the explicit 2500 default
            // is needed; a null dictionary also gets the default. Example: a dictionary holding
            // only ReadTimeout 5000 gives ReadTimeout 5000 and WriteTimeout 2500.
            if (timeouts == null ||
               !timeouts.TryGetValue("ReadTimeout", out timeout))
            {
                timeout = 2500;
            }

            fw.ReadTimeout = (uint)timeout;

            // The variable is reused, but the read value cannot carry over: TryGetValue overwrites
            // it, or the default is assigned.
            if (timeouts == null ||
               !timeouts.TryGetValue("WriteTimeout", out timeout))
            {
                timeout = 2500;
            }

            fw.WriteTimeout = (uint)timeout;

            uint baudRate;
            // A missing key, or a value that does not parse as uint, leaves fw.BaudRate unchanged.
            // Example: the line BaudrateDownload=115200 sets 115200, while BaudrateDownload=fast
            // is ignored.
            if (this.commSettings.ContainsKey("BaudrateDownload") &&
                uint.TryParse(this.commSettings["BaudrateDownload"].ToString(), out baudRate))
            {
                fw.BaudRate = baudRate;
            }

            uint blockSize;
            // Same rule for the block size. It is applied to fw before BootProtocol8400 is
            // constructed from fw.
            if (this.commSettings.ContainsKey("BlockSize") &&
                uint.TryParse(this.commSettings["BlockSize"].ToString(), out blockSize))
            {
                fw.BytesPerBlock = blockSize;
            }

            // Each call gets a new protocol instance, built from the configured firmware object
            // and the shared queue.
            this.bp8400 = new BootProtocol8400(fw, this.messageQueue, true);
            // The queue is assigned through the type name, so from here on every user of
            // MultipleControllerHelper writes into this instance's queue.
            MultipleControllerHelper.MessageQueue = this.messageQueue;
            // This subscription is removed again in ClearMessages.
            this.bp8400.ProgressChangedEx += ProgressChangedEx;

            // A null list ends the call with -10 before any selection or communication work.
            var lwfFiles = fw.GenerateBinList();
            if (lwfFiles == null)
            {
                this.LastError = -10;
                return false;
            }
            SetMessage(new MessageHandler(
                            0,
                            MessageQualityTypes.LoggingOnly,
                            string.Format(CultureInfo.InvariantCulture, "no. of i400/i500 files: {0}", lwfFiles.Count),
                            99));

            // mask for files that should be downloaded
            var currSelTmp = fw.Content;
            // Throughout this class, bit 1 selects the Option Unit firmware, bit 64 the EEPROM
            // data and bit 128 the FPGA data. The image's content is intersected with the user's
            // selection. Example: Content 193 (1+64+128) with selection 129 gives 129, so EEPROM
            // is skipped.
            var optionSel = fw.UserSelectionContent;
            if (optionSel > 0)
            {
                currSelTmp &= optionSel; //User selection content
            }
            else
            {
                // A zero selection fails with -61, but a negative code already in LastError, left
                // by an earlier call, is kept.
                if (this.LastError >= 0)
                {
                    this.LastError = -61;
                }
                return false;
            }
            // init and start communication
            this.LastError = this.StartComm2Loader(this.ftdiAdapter, currSelTmp);

            // Connected is true here only if every component selected in the mask answered in
            // StartComm2Loader.
            SetMessage(new MessageHandler(
                0,
                MessageQualityTypes.LoggingOnly,
                string.Format(CultureInfo.InvariantCulture, "i400/i500 connected: {0}", Connected),
                99));

            // On failure, the specific -116, -117 or -118 from StartComm2Loader is kept. -99 is
            // used only when LastError is not negative.
            if (!Connected)
            {
                // Waits for queued messages to drain and drops the progress subscription before
                // returning.
                ClearMessages();

                if (this.LastError >= 0)
                {
                    this.LastError = -99;
                }

                return false;
            }


            // do hardware check before any downloads are issued...
            this.LastError = this.GetCheckHwInfo(fw, currSelTmp, lwfFiles);
            // A failed identity check gets one retry when the firmware asks for the external flash
            // to be erased. The FPGA component's external flash is erased, the whole check runs
            // again, and that second result decides.
            if (this.LastError != ErrorCodes.Ok)
            {
                if (fw.EraseExternalFlash)
                {
                    this.bp8400.EraseExternalFlash(this.ftdiAdapter, BootProtocol8400.Components8400.CFpga);
                    this.LastError = this.GetCheckHwInfo(fw, currSelTmp, lwfFiles);
                }

                if (this.LastError != ErrorCodes.Ok)
                {
                    ClearMessages();

                    return false;
                }
            }

            // A programming step can clear progState through its ref argument, and the default
            // case clears it too. Once it is false, the next pass forces CExitState, so the
            // remaining steps, restarts included, are skipped. retVal collects failures from
            // checks and restarts, and i indexes stepList.
            var progState = true;
            var exitLoop = false;
            var currState = BootProtocol8400.DownloadStates.CExitState;
            var i = 0;
            var retVal = 0;

            var stepList = new List<BootProtocol8400.DownloadStates>();
            // A zero mask returns zero here and skips the loop entirely. Download then returns
            // true as long as the earlier stages succeeded.
            if (CheckSelDownloads(currSelTmp, stepList) != 0)
            {
                if (this.ProgressLimitsChanged != null)
                {
                    // The upper limit comes from BootProtocol8400.GetTotalFileSize for the steps
                    // just listed. The lower limit is 0 and the third argument an empty string.
                    this.ProgressLimitsChanged(0, BootProtocol8400.GetTotalFileSize(stepList, lwfFiles), string.Empty);
                }

                do
                {
                    // Running past the end of the list also ends the loop, although
                    // CheckSelDownloads always finishes the list with CExitState.
                    if (i >= stepList.Count)
                    {
                        progState = false;
                    }
                    else
                    {
                        currState = stepList[i];
                    }

                    if (!progState)
                    {
                        currState = BootProtocol8400.DownloadStates.CExitState;
                    }

                    // The programming cases store their result in LastError. The check and restart
                    // cases write retVal only when their call fails.
                    switch (currState)
                    {
                        case BootProtocol8400.DownloadStates.CProgIntCu:
                            {
                                // The bit value passed (1) is the Option Unit selection bit. A
                                // null result skips programming, and the helper may also update
                                // progState and retVal through its ref arguments.
                                var validFile = MultipleControllerHelper.GetCheckedFile(lwfFiles, 1u, ref progState, ref retVal);
                                if (validFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load Option Unit firmware", 66));
                                    this.LastError = this.bp8400.ProgSingleCtrl(
                                        this.ftdiAdapter,
                                        1,
                                        BootProtocol8400.Components8400.C8400Cu,
                                        validFile.FirmwareBuffer.ToArray(),
                                        validFile.FirmwareSize,
                                        ref progState);
                                    // Added once the image is done, so the next image's progress
                                    // continues from here. It is added whatever ProgSingleCtrl
                                    // returned.
                                    this.progressOffset += validFile.FirmwareSize;
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CCheckFwCu:
                            {
                                byte value;
                                // Success needs both an Ok result and a returned byte of 0. On
                                // failure the byte becomes the error message's code.
                                var resTmp = this.bp8400.CheckLoadedFw(this.ftdiAdapter, out value, BootProtocol8400.Components8400.C8400Cu);
                                if ((value == 0) && resTmp == ErrorCodes.Ok)
                                {
                                    SetMessage(new MessageHandler("Checked loaded Option Unit firmware ... ok!", 63));
                                }
                                else
                                {
                                    if (resTmp != ErrorCodes.Ok)
                                    {
                                        retVal = resTmp;
                                    }

                                    SetMessage(new MessageHandler(
                                        value,
                                        MessageQualityTypes.Error,
                                        "Checked loaded firmware Option Unit ... NOT ok!",
                                        8));
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CProgEeprom:
                            {
                                // Same lookup with the EEPROM bit, 64.
                                var validFile = MultipleControllerHelper.GetCheckedFile(lwfFiles, 64u, ref progState, ref retVal);
                                if (validFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load EEPROM data", 67));
                                    this.LastError = this.bp8400.ProgSingleCtrl(
                                        this.ftdiAdapter,
                                        1,
                                        BootProtocol8400.Components8400.CEeprom,
                                        validFile.FirmwareBuffer.ToArray(),
                                        validFile.FirmwareSize,
                                        ref progState);
                                    this.progressOffset += validFile.FirmwareSize;
                                }

                                // The EEPROM readback into StoreEepromFile runs only when a path
                                // is set, its directory exists and an EEPROM image was found.
                                if (!string.IsNullOrEmpty(fw.StoreEepromFile))
                                {
                                    var fileInfo =
                                        new FileInfo(fw.StoreEepromFile);
                                    var directoryInfo =
                                        fileInfo.Directory;

                                    if (directoryInfo != null && (directoryInfo.Exists &&
                                                                  (validFile != null)))
                                    {
                                        var buffer =
                                            new byte[validFile.FirmwareSize];

                                        // The data is read from the Option Unit's memory
                                        // (component C8400Cu), starting 1024 bytes above
                                        // startEeprom.
                                        var sourceMemOffset = 1024u + this.startEeprom;

                                        var offset = 0U;

                                        // Reads in chunks of at most 100 bytes. Example: a
                                        // 250-byte image gives reads of 100, 100 and 50 bytes at
                                        // offsets 0, 100 and 200. A chunk that comes back null
                                        // leaves zeros at that place in the buffer.
                                        while (offset < validFile.FirmwareSize)
                                        {
                                            var chunkSize = 100u;

                                            var rest = validFile.FirmwareSize - offset;

                                            if (rest < chunkSize)
                                            {
                                                chunkSize = rest;
                                            }

                                            var tmpdata = this.bp8400.GetMemory(this.ftdiAdapter,
                                                                             sourceMemOffset + offset,
                                                                             (int)chunkSize,
                                                                             BootProtocol8400.Components8400.C8400Cu);
                                            if (tmpdata != null)
                                            {
                                                Buffer.BlockCopy(tmpdata,
                                                                 0,
                                                                 buffer,
                                                                 (int)offset,
                                                                 (int)chunkSize);
                                            }

                                            offset += chunkSize;
                                        }

                                        // FileMode.Create replaces any existing file with exactly
                                        // FirmwareSize bytes.
                                        BinaryWriter
                                            writer = new BinaryWriter(
                                                new FileStream(fw.StoreEepromFile, FileMode.Create));
                                        writer.Write(buffer);
                                        writer.Close();
                                    }
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CCheckEeprom:
                            {
                                byte value;
                                var resTmp = this.bp8400.CheckLoadedFw(this.ftdiAdapter, out value, BootProtocol8400.Components8400.CEeprom);
                                if ((value == 0) && resTmp == ErrorCodes.Ok)
                                {
                                    SetMessage(new MessageHandler("Checked loaded EEPROM data ... ok!", 63));
                                }
                                else
                                {
                                    if (resTmp != ErrorCodes.Ok)
                                    {
                                        retVal = resTmp;
                                    }

                                    SetMessage(new MessageHandler(
                                        value,
                                        MessageQualityTypes.Error,
                                        "Checked loaded EEPROM data ... NOT ok!",
                                        8));
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CRestartEeprom:
                            {
                                // A restart failure only sets retVal; the loop carries on.
                                var resTmp = this.bp8400.RestartEeprom(this.ftdiAdapter);
                                if (resTmp != ErrorCodes.Ok)
                                {
                                    retVal = resTmp;
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CProgFpga:
                            {
                                // Same lookup with the FPGA bit, 128.
                                var validFile = MultipleControllerHelper.GetCheckedFile(lwfFiles, 128u, ref progState, ref retVal);
                                if (validFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load FPGA data", 70));
                                    this.LastError = this.bp8400.ProgSingleCtrl(
                                        this.ftdiAdapter,
                                        1,
                                        BootProtocol8400.Components8400.CFpga,
                                        validFile.FirmwareBuffer.ToArray(),
                                        validFile.FirmwareSize,
                                        ref progState);
                                    this.progressOffset += validFile.FirmwareSize;
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CCheckFpga:
                            {
                                byte value;
                                var resTmp = this.bp8400.CheckLoadedFw(this.ftdiAdapter, out value, BootProtocol8400.Components8400.CFpga);
                                if ((value == 0) && resTmp == ErrorCodes.Ok)
                                {
                                    SetMessage(new MessageHandler("Checked loaded FPGA data ... ok!", 71));
                                }
                                else
                                {
                                    if (resTmp != ErrorCodes.Ok)
                                    {
                                        retVal = resTmp;
                                    }

                                    SetMessage(new MessageHandler(
                                        value,
                                        MessageQualityTypes.Error,
                                        "Checked loaded FPGA data ... NOT ok!",
                                        8));
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CRestartFpga:
                            {
                                var resTmp = this.bp8400.RestartFpga(this.ftdiAdapter);
                                if (resTmp != ErrorCodes.Ok)
                                {
                                    retVal = resTmp;
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CRestartCu:
                            {
                                var resTmp = this.bp8400.RestartCu(this.ftdiAdapter);
                                if (resTmp != ErrorCodes.Ok)
                                {
                                    retVal = resTmp;
                                }
                            }

                            break;
                        case BootProtocol8400.DownloadStates.CExitState:
                            // Ends the do-while after this pass. i still increments but is no
                            // longer read.
                            exitLoop = true;
                            break;
                        default:
                            // Any state without a case clears progState, so the next pass exits.
                            progState = false;
                            break;
                    }
                    i += 1;
                } while (!exitLoop);
            }
            // Runs on every path that reaches the end, including when the step list was skipped.
            ClearMessages();

            // An error from a programming step takes precedence. Failures from checks and restarts,
            // and an image's checksum (-81), only count when programming succeeded.
            if (this.LastError == 0)
            {
                this.LastError = retVal;
            }

            return this.LastError==0;
        }

        /// <summary>
        /// Gets the last error.
        /// </summary>
        /// <value>
        /// The last error.
        /// </value>
        public int LastError { get; set; }
        #endregion


        private void ClearMessages()
        {
            var i = 0;
            // Waits at most three seconds, one second at a time, for the worker to empty the
            // queue. If the worker is not alive there is no wait. Messages still queued afterwards
            // stay for the worker.
            if (this.messageThread != null && this.messageThread.IsAlive)
            {
                while ((this.messageQueue != null) && (this.messageQueue.Count > 0) && (i < 3))
                {
                    i += 1;
                    Thread.Sleep(1000);
                }
            }

            // Needs bp8400 to exist; Download creates it before any call that leads here.
            this.bp8400.ProgressChangedEx -= ProgressChangedEx;
        }

        /// <summary>
        /// Disconnects from the adapter. Stops the background worker.
        /// </summary>
        /// <returns>True if successful</returns>
        public bool Disconnect()
        {
            // The worker sees stopWorker and returns once the queue is empty. Join waits up to one
            // second for that, then carries on either way.
            if (this.messageThread != null && this.messageThread.IsAlive)
            {
                this.stopWorker = true;
                this.messageThread.Join(1000);
            }

            // Returns true only when an adapter exists and Close reports Ok. Without an earlier
            // Connect it returns false.
            if (this.ftdiAdapter != null)
            {
                if (this.ftdiAdapter.Close() == ErrorCodes.Ok)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool Connected { get; set; }

        /// <summary>
        /// Starts the communication to Option Unit
        /// </summary>
        /// <param name="ftHandle">FTDI handle</param>
        /// <param name="currSel">file selection bit mask</param>
        /// <returns>0 on success or error code</returns>
        [ContractVerification(false)]
        private int StartComm2Loader(IBootProtocolCommunicationAdapter ftHandle, ushort currSel)
        {
            // The Option Unit is always started first, whatever the mask. EEPROM and FPGA are
            // started only after it has answered.
            var res = this.bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.C8400Cu);
            if (res == ErrorCodes.Ok)
            {
                this.SetMessage(new MessageHandler("Communication with Option Unit initiated.", 61));
                byte lastError;
                // Reads the unit's stored last-error byte and logs it only if it is non-zero. A
                // failed read is not treated as an error.
                if (this.bp8400.GetLastError(ftHandle, out lastError, BootProtocol8400.Components8400.C8400Cu))
                {
                    if (lastError != 0)
                    {
                        // The byte is shown in decimal, both in the message text and as the
                        // description.
                        var errorDescription = Convert.ToString(lastError, CultureInfo.InvariantCulture);
                        this.SetMessage(
                             new MessageHandler(
                                string.Format(CultureInfo.InvariantCulture, "Last Option Unit error: {0}", lastError),
                                62,
                                errorDescription));
                    }
                }
            }
            else
            {
                res = -116;
                this.SetMessage(new MessageHandler(
                                              res,
                                              MessageQualityTypes.Error,
                                              "Firmware download cannot be initiated. Firmware active?",
                                              0));
                return res;
            }

            // Connected is set here only after the Option Unit has answered. Each later stage
            // clears it first, and its own starter sets it again on success, so a failed EEPROM
            // start also skips the FPGA start. Example: mask 193 with the EEPROM failing gives
            // Connected false and result -117.
            Connected = true;

            if (Connected && (64 == (currSel & 64)))
            {
                Connected = false;
                res = this.StartComm2Eeprom(ftHandle);
            }

            if (Connected && (128 == (currSel & 128)))
            {
                Connected = false;
                res = this.StartComm2Fpga(ftHandle);
            }

            return res;
        }

        /// <summary>
        /// Starts the communication to EEPROM
        /// </summary>
        /// <param name="ftHandle">FTDI handle</param>
        /// <returns>0 on success or error code</returns>
        private int StartComm2Eeprom(IBootProtocolCommunicationAdapter ftHandle)
        {
            // A failure here is reported as -117.
            var res = this.bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.CEeprom);
            if (res == ErrorCodes.Ok)
            {
                this.SetMessage(new MessageHandler("Communication with EEPROM initiated.", 68));
            }
            else
            {
                res = -117;
                this.SetMessage(new MessageHandler(
                                              res,
                                              MessageQualityTypes.Error,
                                              "Firmware download cannot be initiated. Firmware active?",
                                              0));
                return res;
            }

            Connected = true;
            return res;
        }

        /// <summary>
        /// Starts the communication to FPGA
        /// </summary>
        /// <param name="ftHandle">FTDI handle</param>
        /// <returns>0 on success or error code</returns>
        private int StartComm2Fpga(IBootProtocolCommunicationAdapter ftHandle)
        {
            var i = 0;
            int res;
            // Up to six attempts with one-second pauses between them, about five seconds of
            // waiting in all. Trace: i is 0 on the first try, and each failure sleeps and tries
            // again until i reaches 6.
            do
            {
                if (i > 0)
                {
                    Thread.Sleep(1000);
                }
                res = this.bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.CFpga);
                i += 1;
            } while ((i <= 5) && (res != ErrorCodes.Ok));

            if (res == ErrorCodes.Ok)
            {
                this.SetMessage(new MessageHandler("Communication with FPGA initiated.", 69));
            }
            else
            {
                // -118 once every attempt has failed.
                res = -118;
                this.SetMessage(new MessageHandler(
                                              res,
                                              MessageQualityTypes.Error,
                                              "Firmware download cannot be initiated. Firmware active?",
                                              0));
                return res;
            }

            Connected = true;
            return res;
        }


        private void ProgressChangedEx(object sender, EventArgs e)
        {
            try
            {
                // Treats the sender as the BootProtocol8400 that raised the event. An
                // ArgumentOutOfRangeException, whether from reading the value or from the
                // ProgressChanged handlers, becomes an error message with code -300 instead of
                // propagating.
                this.DownloadProgress = ((BootProtocol8400)sender).DownloadProgressEx;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                this.SetMessage(new MessageHandler(
                                               -300,
                                               MessageQualityTypes.Error,
                                               ex.ToString(),
                                               8));
            }
        }

        /// <summary>
        /// Gets the check hw info.
        /// </summary>
        /// <param name="fw">The fw.</param>
        /// <param name="currSelTmp">Select files to download</param>
        /// <param name="listOfFiles">List of files to be downloaded</param>
        /// <returns>
        /// 0 on success or error code
        /// </returns>
        private int GetCheckHwInfo(IFirmwarei300 fw,
                                   ushort currSelTmp,
                                   IEnumerable<ILfwFileSingle> listOfFiles)
        {
            // Reads the Option Unit's address table, then, for each selected bit, checks boot
            // loader, firmware and hardware ident strings against the image list. It returns the
            // first error code it meets, otherwise the last protocol result. The codes are -108
            // for unreadable info, -114 for a boot loader below the required minimum and -119 for
            // an ident or variant mismatch.
            var blType = string.Empty;
            var blVersion = string.Empty;
            var retVal = 0;
            var strEkz = "";
            var bInfo = default(Boot8400Defines.BootInfoAdresses);
            var loadInfo = default(Boot8400Defines.BootLoaderInfo);
            var configFilePath = fw.FullConfigFileName.Replace(".xml", "_Config.xml");
            // If the address table cannot be read, every check below is skipped and that failure
            // code is returned.
            retVal = this.bp8400.GetDeviceDataAddresses(this.ftdiAdapter, ref strEkz, ref bInfo,
                                                        BootProtocol8400.Components8400.C8400Cu);

            if (retVal == ErrorCodes.Ok)
            {
                this.SetMessage(new MessageHandler(
                    0,
                    MessageQualityTypes.LoggingOnly,
                    string.Format(CultureInfo.InvariantCulture, "Loader info - ekz: {0}", strEkz),
                    99));
                // The image list is turned into an array once, and that array is passed to every
                // helper call.
                var lfs = listOfFiles as ILfwFileSingle[] ?? listOfFiles.ToArray();

                // EEPROM Address for writing device identCode
                this.startEeprom = bInfo.PtHwInfo;

                // Boot loader and firmware info are read only when the Option Unit bit is set. The
                // extended-format checks further down also sit inside this branch.
                if ((1 == (currSelTmp & 1)))
                {
                    // PtLoaderInfo holds two 32-bit pointers, boot loader type then version, which
                    // BitConverter decodes in the host's byte order.
                    var tmpMem = this.bp8400.GetMemory(this.ftdiAdapter,
                        bInfo.PtLoaderInfo, sizeof(uint) * 2, BootProtocol8400.Components8400.C8400Cu);

                    if (tmpMem != null)
                    {
                        var ptBlType = BitConverter.ToUInt32(tmpMem, 0);
                        var ptBlVersion = BitConverter.ToUInt32(tmpMem, 4);
                        var rd11OuTypeNo = this.bp8400.GetMemory(this.ftdiAdapter, ptBlType,
                                                                    10, BootProtocol8400.Components8400.C8400Cu);

                        if (rd11OuTypeNo != null)
                        {
                            // The ASCII text is cut at the first NUL, so a 10-byte field holding
                            // "ABC" followed by NULs yields "ABC". A field with no NUL keeps all
                            // 10 characters.
                            blType = Encoding.ASCII.GetString(rd11OuTypeNo);
                            var nullTermPos = blType.IndexOf('\0');
                            if (nullTermPos >= 0)
                            {
                                blType = blType.Remove(nullTermPos);
                            }

                            if (!string.IsNullOrEmpty(blType))
                            {
                                this.SetMessage(new MessageHandler(
                                    0,
                                    MessageQualityTypes.LoggingOnly,
                                    string.Format(CultureInfo.InvariantCulture, "Loader info - Boot loader type: {0}", blType),
                                    99));
                            }

                        }

                        var rd12OuVerNo = this.bp8400.GetMemory(this.ftdiAdapter, ptBlVersion,
                                                                  11, BootProtocol8400.Components8400.C8400Cu);

                        if (rd12OuVerNo != null)
                        {
                            blVersion = Encoding.ASCII.GetString(rd12OuVerNo);
                            var nullTermPos = blVersion.IndexOf('\0');
                            if (nullTermPos >= 0)
                            {
                                blVersion = blVersion.Remove(nullTermPos);
                            }

                            if (!string.IsNullOrEmpty(blVersion))
                            {
                                this.SetMessage(new MessageHandler(
                                    0,
                                    MessageQualityTypes.LoggingOnly,
                                    string.Format(CultureInfo.InvariantCulture, "Loader info - Boot loader version: {0}", blVersion),
                                    99));
                            }

                        }

                        // Only when the firmware asks for this check is a missing type or version
                        // an error (-108), and is the version compared with
                        // BootLoaderOptionUnitIdentMinVersion (-114 when it falls short).
                        // Otherwise the strings are only logged. Neither error path calls CleanUp.
                        if (fw.CheckOptionUnitBootLoaderVersion)
                        {
                            if ((rd11OuTypeNo == null) || string.IsNullOrEmpty(blType) ||
                                (rd12OuVerNo == null) || string.IsNullOrEmpty(blVersion))
                            {
                                this.SetMessage(
                                    new MessageHandler(-108,
                                                          MessageQualityTypes.Error, "Error when reading the boot loader information.", 7));
                                return -108;
                            }

                            if (!this.CheckBootloaderMinIdent(blType,
                                                                 blVersion, fw.BootLoaderOptionUnitIdentMinVersion, fw.IsBootLoader))
                            {
                                this.SetMessage(
                                new MessageHandler(-114,
                                                      MessageQualityTypes.Error, "Bootloader mismatch", 7));
                                return -114;
                            }

                        }
                    }
                    else
                    {
                        // An unreadable pointer table is only fatal when the boot loader check is
                        // requested.
                        if (fw.CheckOptionUnitBootLoaderVersion)
                        {
                            this.SetMessage(
                                new MessageHandler(
                                    -108,
                                    MessageQualityTypes.Error,
                                    "Error when reading the boot loader information.",
                                    7));
                            return -108;
                        }
                    }

                    // Firmware type and version are read the same way from PtFwInfo, but here an
                    // unreadable pointer table is always -108.
                    tmpMem = this.bp8400.GetMemory(this.ftdiAdapter,
                        bInfo.PtFwInfo, sizeof(uint) * 2, BootProtocol8400.Components8400.C8400Cu);

                    if (tmpMem != null)
                    {
                        var ptFwType = BitConverter.ToUInt32(tmpMem, 0);
                        var ptFwVersion = BitConverter.ToUInt32(tmpMem, 4);
                        var rd11OuTypeNo = this.bp8400.GetMemory(this.ftdiAdapter, ptFwType,
                                                                    10, BootProtocol8400.Components8400.C8400Cu);

                        if (rd11OuTypeNo != null)
                        {
                            var fwType = Encoding.ASCII.GetString(rd11OuTypeNo);
                            var nullTermPos = fwType.IndexOf('\0');
                            if (nullTermPos >= 0)
                            {
                                fwType = fwType.Remove(nullTermPos);
                            }

                            if (!string.IsNullOrEmpty(fwType))
                            {
                                if (1 == (currSelTmp & 1))
                                {
                                    this.SetMessage(new MessageHandler(
                                        0,
                                        MessageQualityTypes.LoggingOnly,
                                        string.Format(CultureInfo.InvariantCulture, "Loader info - Firmware type: {0}", fwType),
                                        99));
                                }
                            }
                        }

                        var rd12OuVerNo = this.bp8400.GetMemory(this.ftdiAdapter, ptFwVersion,
                                                                  11, BootProtocol8400.Components8400.C8400Cu);
                        if (rd12OuVerNo != null)
                        {
                            var fwVersion = Encoding.ASCII.GetString(rd12OuVerNo);
                            var nullTermPos = fwVersion.IndexOf('\0');
                            if (nullTermPos >= 0)
                            {
                                fwVersion = fwVersion.Remove(nullTermPos);
                            }

                            if (!string.IsNullOrEmpty(fwVersion))
                            {
                                if (1 == (currSelTmp & 1))
                                {
                                    this.SetMessage(new MessageHandler(
                                        0,
                                        MessageQualityTypes.LoggingOnly,
                                        string.Format(CultureInfo.InvariantCulture, "Loader info - Firmware version: {0}", fwVersion),
                                        99));
                                }
                            }
                        }
                    }
                    else
                    {
                        this.SetMessage(
                            new MessageHandler(
                                -108,
                                MessageQualityTypes.Error,
                                "Error when reading the boot loader information.",
                                7));
                        return -108;
                    }

                    // hwIdent holds the device's firmware type ident, which the extended-format
                    // checks below use for the device check.
                    var hwIdent = string.Empty;

                    // check firmware ident string (extended type)
                    if (bInfo.PtExtFwInfo != 0)
                    {
                        // A non-zero PtExtFwInfo points at a 9-byte ASCII ident, cut at the first
                        // NUL. An empty result fails with -119 and an Option Unit restart, but
                        // only when DoFirmwareDeviceCheck is set.
                        var rdFwTypeExt = this.bp8400.GetMemory(this.ftdiAdapter,
                                                                   bInfo.PtExtFwInfo, 9,
                                                                   BootProtocol8400.Components8400.C8400Cu);
                        if (rdFwTypeExt != null)
                        {
                            hwIdent = Encoding.ASCII.GetString(rdFwTypeExt);
                            var nullTermPos = hwIdent.IndexOf('\0');
                            if (nullTermPos >= 0)
                            {
                                hwIdent = hwIdent.Remove(nullTermPos);
                            }

                            if (!string.IsNullOrEmpty(hwIdent))
                            {
                                this.SetMessage(new MessageHandler(
                                    0,
                                    MessageQualityTypes.LoggingOnly,
                                    string.Format(CultureInfo.InvariantCulture, "Loader info - Extended Firmware Info (type) : {0}", hwIdent),
                                    99));
                            }
                            else
                            {
                                if (fw.DoFirmwareDeviceCheck)
                                {
                                    var errorFirmwareSelection = string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Device does not match the selected firmware (FW type device: {0}; Fw type config: {1})",
                                        "null",
                                        fw.FirmwareType);
                                    this.SetMessage(new MessageHandler(
                                        -119,
                                        MessageQualityTypes.Error,
                                        errorFirmwareSelection,
                                        7));
                                    this.CleanUp(this.ftdiAdapter, true);
                                    return -119;
                                }
                            }
                        }
                    }
                    else
                    {
                        // EEPROM Address idTagData10min + idTagData10max
                        var ptHwInfoFwTypeExt = 256u + bInfo.PtHwInfo;
                        // Without that pointer, the ident is built by
                        // BuildIdentStringFromIdTagData from 11 bytes read 256 bytes above
                        // PtHwInfo. A null read leaves hwIdent empty without raising an error.
                        var rdFwTypeExt = this.bp8400.GetMemory(this.ftdiAdapter,
                                                                   ptHwInfoFwTypeExt, 11,
                                                                   BootProtocol8400.Components8400.C8400Cu);
                        if (rdFwTypeExt != null)
                        {
                            hwIdent = BuildIdentStringFromIdTagData(rdFwTypeExt);

                            if (!string.IsNullOrEmpty(hwIdent))
                            {
                                this.SetMessage(new MessageHandler(
                                    0,
                                    MessageQualityTypes.LoggingOnly,
                                    string.Format(CultureInfo.InvariantCulture, "Fw Type - EEPROM: {0}", hwIdent),
                                    99));
                            }
                            else
                            {
                                if (fw.DoFirmwareDeviceCheck)
                                {
                                    var errorFirmwareSelection = string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Device does not match the selected firmware (FW type device: {0}; Fw type config: {1})",
                                        "null",
                                        fw.FirmwareType);
                                    this.SetMessage(new MessageHandler(
                                        -119,
                                        MessageQualityTypes.Error,
                                        errorFirmwareSelection,
                                        7));
                                    this.CleanUp(this.ftdiAdapter, true);
                                    return -119;
                                }
                            }
                        }

                    }
                    // check for variants (multiple OS)
                    bool res;
                    // Format 1 checks the images against each other only, then compares
                    // FirmwareType with hwIdent through CheckFwType with a length argument of 9.
                    // Format 2 passes FirmwareType and hwIdent to the helper when the device check
                    // is on, then checks the boot loader against the minimum taken from the
                    // images. Any other value fails with -119.
                    switch (fw.TypeOfExtendedFormat)
                    {
                        case 1:
                            // check ekz's between bins and BL
                            res = MultipleControllerHelper.CheckHwIdentString(string.Empty,
                                                                                 BootProtocol8400.Components8400.C8400Cu,
                                                                                 currSelTmp, "0xCAFE",
                                                                                 lfs,
                                                                                 configFilePath, fw.IsBootLoader);
                            // A false result is reported as more than one variant of bin: code
                            // -119, with an Option Unit restart.
                            if (!res)
                            {
                                this.SetMessage(new MessageHandler(
                                    -119,
                                    MessageQualityTypes.Error,
                                    string.Format(CultureInfo.InvariantCulture, "More than one variant of bin"),
                                    7));
                                this.CleanUp(this.ftdiAdapter, true);
                                return -119;
                            }
                            // Skipped for boot loader images and when the device check is off.
                            if (fw.DoFirmwareDeviceCheck && !fw.IsBootLoader &&
                                !MultipleControllerHelper.CheckFwType(fw.FirmwareType, hwIdent,
                                                                         9, false))
                            {
                                var errorFirmwareSelection = string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Device does not match the selected firmware (FW type device: {0}; Fw type config: {1})",
                                    hwIdent,
                                    fw.FirmwareType);
                                this.SetMessage(new MessageHandler(
                                    -119,
                                    MessageQualityTypes.Error,
                                    errorFirmwareSelection,
                                    7));
                                this.CleanUp(this.ftdiAdapter, true);
                                return -119;
                            }
                            break;
                        case 2:
                            res = fw.DoFirmwareDeviceCheck
                                      ? MultipleControllerHelper.CheckHwIdentString(
                                          fw.FirmwareType, BootProtocol8400.Components8400.C8400Cu, currSelTmp,
                                          hwIdent, lfs, configFilePath, fw.IsBootLoader)
                                      : MultipleControllerHelper.CheckHwIdentString(
                                          string.Empty, BootProtocol8400.Components8400.C8400Cu,
                                          currSelTmp, "0xCAFE",
                                          lfs,
                                          configFilePath, fw.IsBootLoader);
                            if (!res)
                            {
                                this.SetMessage(new MessageHandler(
                                    -119,
                                    MessageQualityTypes.Error,
                                    string.Format(CultureInfo.InvariantCulture, "More than one variant of bin"),
                                    7));
                                this.CleanUp(this.ftdiAdapter, true);
                                return -119;
                            }
                            // Check OU bootloader compatibility
                            var blMinVersion = MultipleControllerHelper.GetMinBootLoaderVersion(lfs, 1u);
                            // blType and blVersion are the strings read earlier. If they could not
                            // be read, blVersion is empty, splits into a single part, and the
                            // check fails with -114.
                            if (!this.CheckBootloaderMinIdent(blType,
                                                                 blVersion, blMinVersion, fw.IsBootLoader))
                            {
                                this.SetMessage(
                                new MessageHandler(-114,
                                                      MessageQualityTypes.Error, "Bootloader mismatch", 7));
                                return -114;
                            }

                            break;
                        // An unknown format fails with -119 after restarting the Option Unit.
                        default:
                            this.SetMessage(new MessageHandler(
                                    -119,
                                    MessageQualityTypes.Error,
                                    string.Format(CultureInfo.InvariantCulture, "Extended type not known"),
                                    7));
                            this.CleanUp(this.ftdiAdapter, true);
                            return -119;
                    }

                }

                // check ekz's between bins and BL

                if ((64 == (currSelTmp & 64)))
                {
                    // The EEPROM check runs whenever bit 64 is set, even without the Option Unit
                    // bit. It passes no ident string and no config file path.
                    if (!MultipleControllerHelper.CheckHwIdentString(string.Empty,
                                                                        BootProtocol8400.Components8400.CEeprom,
                                                                        currSelTmp, string.Empty,
                                                                        lfs,
                                                                        null, fw.IsBootLoader))
                    {
                        this.SetMessage(new MessageHandler(
                            -119,
                            MessageQualityTypes.Error,
                            string.Format(CultureInfo.InvariantCulture, "More than one variant of bin"),
                            7));
                        this.CleanUp(this.ftdiAdapter, true);
                        return -119;
                    }
                }

                if ((128 == (currSelTmp & 128)))
                {
                    // The FPGA's own address table overwrites strEkz and bInfo. startEeprom was
                    // already taken from the Option Unit's table earlier.
                    retVal = this.bp8400.GetDeviceDataAddresses(
                        this.ftdiAdapter, ref strEkz, ref bInfo, BootProtocol8400.Components8400.CFpga);

                    if (retVal == ErrorCodes.Ok)
                    {
                        this.SetMessage(new MessageHandler(
                            0,
                            MessageQualityTypes.LoggingOnly,
                            string.Format(CultureInfo.InvariantCulture, "Loader info - FPGA ekz: {0}", strEkz),
                            99));
                        retVal = this.bp8400.GetDeviceDataLoaderInfo(
                            this.ftdiAdapter, bInfo.PtLoaderInfo, ref loadInfo,
                            BootProtocol8400.Components8400.CFpga);
                        // The three version fields are logged before retVal is tested, so they
                        // appear even when reading the loader info failed.
                        this.SetMessage(new MessageHandler(
                            0,
                            MessageQualityTypes.LoggingOnly,
                            string.Format(CultureInfo.InvariantCulture, "Loader info - FPGA Version: {0}", loadInfo.VersionNr),
                            99));
                        this.SetMessage(new MessageHandler(
                            0,
                            MessageQualityTypes.LoggingOnly,
                            string.Format(CultureInfo.InvariantCulture, "Loader info - FPGA Build no: {0}", loadInfo.BuildNr),
                            99));
                        this.SetMessage(new MessageHandler(
                            0,
                            MessageQualityTypes.LoggingOnly,
                            string.Format(CultureInfo.InvariantCulture, "Loader info - FPGA HW Interface Id: {0}", loadInfo.HwInterfaceId),
                            99));
                        // A failed loader-info read, or a zero PtHwInfo pointer, fails with -119
                        // without a restart.
                        if ((retVal != ErrorCodes.Ok) || (bInfo.PtHwInfo == 0))
                        {
                            this.SetMessage(
                            new MessageHandler(
                                -119,
                                MessageQualityTypes.Error,
                                string.Format(CultureInfo.InvariantCulture, "Error reading FPGA ident string"),
                                7));
                            return -119;
                        }

                        var fpgaMem = this.bp8400.GetMemory(this.ftdiAdapter,
                                                               bInfo.PtHwInfo, 10,
                                                               BootProtocol8400.Components8400.CFpga);
                        if (fpgaMem != null)
                        {
                            // Unlike the other ident strings, this one is not cut at a NUL, so all
                            // 10 characters go to the log and to the check.
                            var fpgaEkz = Encoding.ASCII.GetString(fpgaMem);
                            this.SetMessage(new MessageHandler(
                                0,
                                MessageQualityTypes.LoggingOnly,
                                string.Format(CultureInfo.InvariantCulture, "Fw Type - FPGA: {0}", fpgaEkz),
                                99));

                            bool retVal2;
                            // With the device check on, the ident read from the FPGA is checked
                            // together with FirmwareType. Without it, the helper gets an empty
                            // type and the fixed string "0xCAFE", as in the Option Unit checks.
                            if (fw.DoFirmwareDeviceCheck)
                            {
                                this.SetMessage(new MessageHandler(
                                    0,
                                    MessageQualityTypes.LoggingOnly,
                                    string.Format(CultureInfo.InvariantCulture, "DoFirmwareDeviceCheck FPGA - {0}", fpgaEkz),
                                    99));
                                retVal2 = MultipleControllerHelper.CheckHwIdentString(
                                            fw.FirmwareType, BootProtocol8400.Components8400.CFpga,
                                            currSelTmp, fpgaEkz, lfs,
                                            configFilePath, fw.IsBootLoader);
                            }
                            else
                            {
                                retVal2 = MultipleControllerHelper.CheckHwIdentString(
                                            string.Empty, BootProtocol8400.Components8400.CFpga,
                                            currSelTmp, "0xCAFE", lfs,
                                            configFilePath, fw.IsBootLoader);
                            }
                            if (!retVal2)
                            {
                                this.SetMessage(
                                new MessageHandler(
                                    -119,
                                    MessageQualityTypes.Error,
                                    string.Format(CultureInfo.InvariantCulture, "More than one variant of bin"),
                                    7));
                                return -119;
                            }
                        }
                        else
                        {
                            this.SetMessage(new MessageHandler(
                                0,
                                MessageQualityTypes.LoggingOnly,
                                string.Format(CultureInfo.InvariantCulture, "fpgaMem == null"),
                                99));
                            this.SetMessage(
                                new MessageHandler(
                                    -119,
                                    MessageQualityTypes.Error,
                                    string.Format(CultureInfo.InvariantCulture, "Error reading FPGA ident string"),
                                    7));
                            return -119;
                        }
                    }
                }
            }

            // Reached with the Option Unit address-table result, or with the FPGA one when bit 128
            // is set.
            return retVal;
        }
        /// <summary>
        /// Returns true when the boot loader type passes CheckFwType against the minimum-ident
        /// string over blType's length, and the dotted version is at least the minimum encoded
        /// after the type. The minimum string must be the type followed by eight characters: four
        /// two-digit fields, where "XX" counts as 0.
        /// </summary>
        private bool CheckBootloaderMinIdent(string blType, string blVersion, string bootloaderOptionUnitIdentMinVersion,
                                             bool isBoot)
        {
            if (
                !MultipleControllerHelper.CheckFwType(bootloaderOptionUnitIdentMinVersion, blType, blType.Length,
                                                         isBoot))
            {
                return false;
            }
            // blVersion must be exactly four dot-separated integers, so "1.2.3" or "1.2.x.4"
            // returns false.
            var blQuadruple = blVersion.Split('.');
            var blMaster = new int[4];
            if (blQuadruple.Length != 4)
            {
                return false;
            }

            for (var i = 0; i < 4; i++)
            {
                try
                {
                    if (!int.TryParse(blQuadruple[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out blMaster[i]))
                    {
                        return false;
                    }
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            var fwLength = bootloaderOptionUnitIdentMinVersion.Length;
            // The minimum string must be exactly the type's length plus 8. Example: a 4-character
            // type needs a 12-character minimum string, whose last 8 characters are read two at a
            // time.
            if (fwLength != blType.Length + 8)
            {
                return false;
            }
            var minBlMaster = new int[4];
            var minBlId = bootloaderOptionUnitIdentMinVersion.Substring(blType.Length, 8);
            for (var i = 0; i < 4; i++)
            {
                try
                {
                    if (!int.TryParse(minBlId.Substring(i * 2, 2), NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out minBlMaster[i]))
                    {
                      // "XX", in either case, is a wildcard counted as 0. Any other non-numeric
                      // pair fails.
                      if (string.Compare(
                            minBlId.Substring(i * 2, 2), "XX",
                            StringComparison.OrdinalIgnoreCase) == 0)
                      {
                          minBlMaster[i] = 0;
                          continue;
                      }
                      return false;
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            for (var j = 0; j < 4; j++)
            {
                if (minBlMaster[j] < blMaster[j])
                {
                    return true;
                }
                if ((minBlMaster[j] == blMaster[j]) && (j == 3))
                {
                    return true;
                }
                if (minBlMaster[j] > blMaster[j])
                {
                    return false;
                }
            }

            return false;
        }
        /// <summary>
        /// Builds the ident string from id tag data.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <returns>
        /// ident string
        /// </returns>
        private static string BuildIdentStringFromIdTagData(byte[] buffer)
        {
            // Builds "IOFW", then "5" and the digit when buffer[0] is 0 to 9, then A or B from
            // buffer[10], then the character at index 5 and the decimal value of buffer[8].
            // Example: buffer[0]=3, buffer[5]='C', buffer[8]=2 and buffer[10]=1 give "IOFW53BC2".
            var resultString = "IOFW";

            if (buffer != null)
            {
                // At least 11 bytes are needed because index 10 is read; the caller reads exactly
                // 11.
                if (buffer.Length > 10)
                {
                    var ekcChars = Encoding.ASCII.GetChars(buffer);
                    if (ekcChars.Length == buffer.Length)
                    {
                        // A first byte above 9 adds nothing at this point, and the rest is still
                        // appended.
                        if (buffer[0] <= 9)
                        {
                            resultString += string.Format(CultureInfo.InvariantCulture, "5{0:D1}", buffer[0]);
                        }

                        // control type
                        if (buffer[10] == 0)
                        {
                            resultString += "A";
                        }
                        else if (buffer[10] == 1)
                        {
                            resultString += "B";
                        }
                        else
                        {
                            // Any control-type byte other than 0 or 1 makes the whole ident null,
                            // which the caller handles like an empty ident.
                            return null;
                        }

                        resultString += ekcChars[5].ToString(); // series

                        resultString += buffer[8].ToString(CultureInfo.InvariantCulture); // family
                        return resultString;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the sel downloads.
        /// </summary>
        /// <param name="currSelTmp">The curr sel tmp.</param>
        /// <param name="stepList">The step list.</param>
        /// <returns></returns>
        private static int CheckSelDownloads(ushort currSelTmp, List<BootProtocol8400.DownloadStates> stepList)
        {
            // The list is cleared first so it can be reused. The order is Option Unit program and
            // check, EEPROM program and restart, FPGA program and restart, then always the Option
            // Unit restart and CExitState. Example: mask 129 gives CProgIntCu, CCheckFwCu,
            // CProgFpga, CRestartFpga, CRestartCu, CExitState.
            stepList.Clear();

            if ((1 == (currSelTmp & 1)))
            {
                stepList.Add(BootProtocol8400.DownloadStates.CProgIntCu);     // Download CU
                stepList.Add(BootProtocol8400.DownloadStates.CCheckFwCu);     // Check CU
            }

            if ((64 == (currSelTmp & 64)))
            {
                stepList.Add(BootProtocol8400.DownloadStates.CProgEeprom);        // Download EEPROM
                stepList.Add(BootProtocol8400.DownloadStates.CRestartEeprom);     //  Restart EEPROM
            }

            if ((128 == (currSelTmp & 128)))
            {
                stepList.Add(BootProtocol8400.DownloadStates.CProgFpga);        // Download FPGA
                stepList.Add(BootProtocol8400.DownloadStates.CRestartFpga);     // Restart FPGA
            }

            stepList.Add(BootProtocol8400.DownloadStates.CRestartCu);       // Restart CU
            stepList.Add(BootProtocol8400.DownloadStates.CExitState);

            // Returns the mask unchanged; the caller only tests it for zero.
            return currSelTmp;
        }


        /// <summary>
        /// Cleans up after preserve error.
        /// </summary>
        /// <param name="ftHandle">The ft handle.</param>
        /// <param name="restart">restart the controller unit.</param>
        /// <returns>
        ///   <c>true</c> if there is no error; otherwise, <c>false</c>.
        /// </returns>
        private bool CleanUp(IBootProtocolCommunicationAdapter ftHandle, bool restart)
        {
            // The RestartCu result is not checked, and the method always returns true. Callers use
            // it just before returning -119.
            if (restart)
            {
                this.bp8400.RestartCu(ftHandle);
            }

            return true;
        }

        /// <summary>
        /// Runs the background worker reads the message queue and 
        /// passes the message to the user interface.
        /// </summary>
        protected void MessageHandling()
        {
            // Counts dequeues made after stopWorker was set. Until a stop is requested it stays 0,
            // so the loop only ends through the returns inside it.
            var cntAfterTimeout = 0;
            do
            {
                if (this.messageQueue == null)
                    return;

                // An empty queue ends the worker only after a stop request. Otherwise the worker
                // polls every 10 milliseconds.
                if (this.messageQueue.Count == 0)
                {
                    if (this.stopWorker)
                        return;

                    Thread.Sleep(10);
                }
                else
                {
                    try
                    {
                        // After a stop request, at most five more messages are delivered before
                        // the loop ends, so the worker stops even if messages keep arriving.
                        if (this.stopWorker)
                        {
                            cntAfterTimeout++;
                        }
                        Thread.Sleep(0);
                        // Count is read outside the lock, so Dequeue may still find the queue
                        // empty. The InvalidOperationException this raises is caught below and
                        // ignored.
                        lock (this.messageQueue)
                        {
                            // Assigning Message raises NewMsg, so subscribers run on this worker
                            // thread.
                            this.Message = this.messageQueue.Dequeue();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //do nothing
                    }
                }
            } while (cntAfterTimeout < 5);
        }

        #region Destructors
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the unmanaged resources
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> all resources will be disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            //  No need to check whether already disposed because multiple Dispose calls are safe
            if (disposing)
            {
                if (this.messageThread != null)
                {
                    // Only the worker is stopped here. The adapter stays open unless Disconnect is
                    // called.
                    if (this.messageThread.IsAlive)
                        this.messageThread.Abort();
                }
            }
        }
        #endregion

        private void GetCommSettings()
        {
            // Cleared first, so settings from an earlier call do not survive when the file has
            // gone.
            this.commSettings.Clear();
            TextReader tr;
            try
            {
                // The file is CommSettings.txt in a fixed subfolder of the user's Personal folder.
                // Any exception while opening it, such as a missing file, leaves the settings
                // empty.
                tr = new StreamReader(Path.Combine(
                    Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.Personal), "Lanrovel\\Logs\\FirmwareLoader"), "CommSettings.txt"));
            }
            catch (Exception)
            {
                return;
            }
            string line;
            // ReadLine returns null at the end of the file, which ends the loop. Empty lines are
            // skipped.
            do
            {
                line = tr.ReadLine();
                if (!string.IsNullOrEmpty(line))
                {
                    // The key is the text before the first '=', and the value is the text up to
                    // the next '='; anything after that is dropped. A line with no '=', or a
                    // repeated key, throws and is skipped, so the first occurrence of a key wins.
                    // Example: "BlockSize=256" adds BlockSize with the value "256".
                    var split = line.Split('=');
                    try
                    {
                        this.commSettings.Add(split[0], split[1]);
                    }
                    catch (Exception)
                    {
                    }
                }
            } while (line != null);

            tr.Close();
        }
    }
}
