/*
 * Downloads firmware images to the CU, BU, 2nd CU and MCI 1 components of an 8400 target through
 * an FtdiAdapter and a BootProtocol8400 instance. A caller opens the adapter with Connect, runs
 * Download and closes the adapter with Disconnect. Download first puts each involved component
 * into loader mode (StartComm2Loader), then checks hardware ids and boot loader versions
 * (GetCheckHwInfo), then walks a step list from CheckSelDownloads that programs, verifies and
 * restarts components. Status messages go through SetMessage into one queue, which is shared with
 * the protocol object and MultipleControllerHelper, and a worker thread started in the constructor
 * raises them as NewMsg events. Failures end up as negative codes in LastError, and early failures
 * call CleanUp to restart the components already in loader mode.
 */
namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;

    using Lanrovel.Engineering;
    using Lanrovel.Engineering.Communication.Contracts.Model;
    using Lanrovel.Engineering.Firmware.Contracts.Model;
    using Lanrovel.Engineering.Firmware.Contracts.Strategies;

    /// <summary>
    /// download firmware 8400
    /// </summary>
    [System.CLSCompliant(false)]
    public class FirmwareDownload8400 : IFirmwareDownload, IFirmwareDownloadConnect8400, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareDownload8400"/> class.
        /// </summary>
        public FirmwareDownload8400()
        {
            // The worker starts at construction, so messages queued before Connect are still
            // dispatched. A Thread created this way is a foreground thread, so it keeps the
            // process alive until Disconnect or Dispose stops it.
            this.StartMessageThread();
        }

        /// <summary>
        /// Starts the message thread.
        /// </summary>
        private void StartMessageThread()
        {
            // The flag is reset before the new thread runs. MessageHandling returns as soon as the
            // queue is empty while this flag is true, so a true value left over from Disconnect
            // would end the new worker at once.
            this.StopWorker = false;
            // The worker copies the caller's culture and UI culture, so anything formatted by
            // NewMsg subscribers on that thread uses the same culture as the thread that created
            // this object.
            this.MessageThread = new Thread(this.MessageHandling)
                                     {
                                         CurrentCulture = Thread.CurrentThread.CurrentCulture,
                                         CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                                     };
            this.MessageThread.Start();
        }

        /// <summary>
        /// Gets or sets the FTDI adapter.
        /// </summary>
        /// <value>
        /// The FTDI adapter.
        /// </value>
        private FtdiAdapter ftdiAdapter { get; set; }

        /// <summary>
        /// Gets or sets the Boot Protokoll.
        /// </summary>
        /// <value>
        /// Boot Protokoll.
        /// </value>
        private BootProtocol8400 Bp8400 { get; set; }

        /// <summary>
        /// Gets or sets the message thread.
        /// </summary>
        /// <value>
        /// The message thread.
        /// </value>
        private Thread MessageThread { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [stop worker].
        /// </summary>
        /// <value>
        /// <c>true</c> if [stop worker]; otherwise, <c>false</c>.
        /// </value>
        private bool StopWorker { get; set; }

        /// <summary>
        /// Connect to the module
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool Connect(string serialNumber)
        {
            // The result is true only when FtdiAdapter.Open returns 0. For any other return code
            // it stays false, and the new adapter is stored anyway.
            var lastEr = false;
            // Each call replaces the stored adapter with a new instance, and the previous instance
            // is not closed here.
            this.ftdiAdapter = new FtdiAdapter();

            if (this.ftdiAdapter.Open(serialNumber) == 0)
            {
                lastEr = true;
            }

            // Disconnect sets MessageThread to null after stopping the worker, so this restarts
            // message dispatch when the same instance is connected again.
            if (this.MessageThread == null)
            {
                this.StartMessageThread();
            }

            return lastEr;
        }

        /// <summary>
        /// Gets a value indicating whether DLL uses boot loader mode communication.
        /// </summary>
        /// <value>
        /// <c>true</c> if DLL uses boot loader mode communication; otherwise, <c>false</c>.
        /// </value>
        public bool UsesBootLoaderCommunication => true;

        /// <summary>
        /// The progress limits changed event handler
        /// </summary>
        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        /// <summary>
        /// Event which notifies, that an progress was occured during firmware download
        /// </summary>
        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        /// <summary>
        /// New message notification
        /// </summary>
        public event NewMessageEventHandler NewMsg;

        /// <summary>
        /// Running sum of the firmware sizes of the files already programmed. DownloadProgress adds
        /// it to the per-file progress reported by the boot protocol, so the reported value keeps
        /// growing across files. The shown code only ever increases it.
        /// </summary>
        private uint progressOffset;

        /// <summary>
        /// Backing value for DownloadProgress. It holds the overall progress in the same unit as
        /// the total passed to ProgressLimitsChanged.
        /// </summary>
        private uint downloadProgress;

        /// <summary>
        /// Gets or sets Fortschritt des Downloads.
        /// </summary>
        /// <value>
        /// Fortschritt des Downloads.
        /// </value>
        public uint DownloadProgress
        {
            get 
            {
                return this.downloadProgress; 
            }
            set
            {
                // The incoming value is the progress within the file being programmed, and the
                // offset turns it into overall progress. Example: after a 1000-byte internal CU
                // file the offset is 1000, so a reported 200 within the next file stores 1200.
                this.downloadProgress = value + this.progressOffset;

                // calc progress
                if (this.ProgressChanged != null)
                {
                    // Subscribers receive the overall value first and the raw per-file value
                    // second.
                    this.ProgressChanged(this.downloadProgress, value);
                }
            }
        }

        /// <summary>
        /// Enqueues the specified message handler to the message queue.
        /// </summary>
        /// <param name="messageHandler">The message handler.</param>
        private void SetMessage(MessageHandler messageHandler)
        {
            if (this.messageQueue == null)
            {
                return;
            }

            // A handler that the queue's Contains already finds is not added again, so an equal
            // message still waiting for delivery is dropped rather than sent twice.
            if (this.messageQueue.Contains(messageHandler))
            {
                return;
            }

            // Enqueue runs under the same lock that the worker takes around Dequeue, because
            // Queue<T> is not synchronized and two threads use it.
            lock (this.messageQueue)
            {
                this.messageQueue.Enqueue(messageHandler);
            }
        }

        /// <summary>
        /// Holds the current message (computed remote value)
        /// </summary>
        public IMessageHandler Message
        {
            get 
            {
                return this.message; 
            }
            set
            {
                // This setter is called from the worker thread in MessageHandling, so NewMsg
                // subscribers run on that thread and not on the thread calling Download.
                this.message = value;

                if (this.message != null)
                {
                    try
                    {
                        // With no NewMsg subscriber the event field is null, and invoking it
                        // throws NullReferenceException. That exception is caught below, so the
                        // message is simply dropped. A NullReferenceException thrown inside a
                        // subscriber is swallowed the same way.
                        this.NewMsg(this.message);
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// One queue serves this class, the BootProtocol8400 created in Download and
        /// MultipleControllerHelper. Producers enqueue under a lock on the queue itself, and only
        /// the worker thread dequeues. Because the field is readonly and set here, the null checks
        /// on it never find null.
        /// </summary>
        private readonly Queue<IMessageHandler> messageQueue = new Queue<IMessageHandler>();

        /// <summary>
        /// Holds the message most recently dequeued by the worker. Every dequeue overwrites it.
        /// </summary>
        private IMessageHandler message;

        /// <summary>
        /// Downloads the specified firmware.
        /// </summary>
        /// <param name="firmware">The firmware.</param>
        /// <param name="timeouts">The timeouts.</param>
        /// <param name="credentials">Optional credentials.</param>
        /// <returns>Flag indicating whether compare was successful or not</returns>
        public bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null)
        {
            // Only firmware that implements IFirmware8400 can be downloaded. Any other type, or
            // null, ends the call with LastError -20 before any device communication, and in that
            // case no progress handler has been attached yet.
            IFirmware8400 fw84 = firmware as IFirmware8400;

            if (fw84 == null)
            {
                this.LastError = -20;   // firmware type does not match device type
                return false;
            }

            int val;
            // Each timeout falls back to 2500 when the dictionary is null or lacks the key. For
            // example, a dictionary holding only "ReadTimeout"=5000 gives a read timeout of 5000
            // and a write timeout of 2500. The firmware object must also implement
            // IBootProtocol8400, otherwise the cast below throws InvalidCastException.
            if (timeouts == null || !timeouts.TryGetValue("ReadTimeout", out val))
                val = 2500;
            ((IBootProtocol8400)fw84).ReadTimeout = (uint)val;

            if (timeouts == null || !timeouts.TryGetValue("WriteTimeout", out val))
                val = 2500;

            ((IBootProtocol8400)fw84).WriteTimeout = (uint)val;

            // A new protocol object is created for each download and given the shared queue, so
            // its own messages reach NewMsg through the same worker thread.
            this.Bp8400 = new BootProtocol8400(fw84, this.messageQueue, false);
            // The helper receives the same queue through a static property, so messages from
            // GetCheckedFile and related calls also reach NewMsg through this instance's worker.
            MultipleControllerHelper.MessageQueue = this.messageQueue;
            // The handler is attached here and removed again in ClearMessages. Every path after
            // this point passes through ClearMessages, so repeated downloads on one instance do
            // not stack handlers.
            this.Bp8400.ProgressChangedEx += this.ProgressChangedEx;
            // The file list is built once. It is used for the total size, for the file lookup in
            // each programming step, and for the hardware id and boot loader version checks.
            ReadOnlyCollection<ILfwFileSingle> files8400 = ((IMultipleControllerHandling)fw84).GenerateBinList();

            // correct device content with user selection
            ushort currSel = ((IMultipleControllerHandling)fw84).Content;
            // currSel is a bit mask, read below as 1 internal CU, 2 external CU, 4 BU, 8 2nd CU
            // and 16 MCI 1. A user selection of 0 means no restriction. Otherwise only bits
            // present in both values are kept: content 0x1F with user selection 0x05 gives 0x05,
            // which is internal CU and BU.
            ushort userCurrSel = ((IMultipleControllerHandling)fw84).UserSelectionContent;
            if (userCurrSel > 0)
            {
                currSel = (ushort)(currSel & userCurrSel);
            }

            // Startup loader communication
            var doRestartBu = fw84.BaseUnitRestart;
            // The selection and both restart values are passed by ref. When a component cannot
            // enter loader mode under restart mode 3, StartComm2Loader clears its bit and zeroes
            // its restart value. The hardware checks and the restart steps below then work with
            // the reduced values.
            var doRestartCu2 = fw84.SecondControlUnitRestart;
            // Connected is reset here, so only a StartComm2Loader run that reaches its end with BU
            // and 2nd CU both accounted for marks the connection as made.
            this.Connected = false;
            this.LastError = this.StartComm2Loader(this.ftdiAdapter, fw84, ref currSel, ref doRestartBu, ref doRestartCu2);
            if (!this.Connected)
            {
                this.ClearMessages();
                // StartComm2Loader can leave Connected false and still return 0. This happens, for
                // example, when the BU start fails with a restart value other than 2 or 3 and a
                // later 2nd CU start succeeds. Such a result is reported as -99 instead of
                // success, while negative codes are kept as they are.
                if (this.LastError >= 0)
                {
                    this.LastError = -99;   // something went wrong - not sure
                }

                return false;
            }

            // The hardware checks run only after all involved components are in loader mode. On
            // failure GetCheckHwInfo has already restarted them through CleanUp, so only flushing
            // messages and detaching the handler remain.
            this.LastError = this.GetCheckHwInfo(fw84, currSel, doRestartBu, doRestartCu2, files8400);
            if (this.LastError != 0)
            {
                this.ClearMessages();
                return false;
            }

            // success set to false turns the next iteration into an exit, and cancel ends the
            // loop. errorCode collects failures from verification and restart steps, which do not
            // stop the loop.
            var success = true;
            var cancel = false;
            BootProtocol8400.DownloadStates downloadState = BootProtocol8400.DownloadStates.CExitState;
            int stateStep = 0;
            int errorCode = 0;
            var stepList = new List<BootProtocol8400.DownloadStates>();

            // CheckSelDownloads returns 0 for an empty selection, or when the 2nd CU or MCI 1 is
            // selected but absent. In that case no step runs, LastError and errorCode both stay 0,
            // and Download returns true.
            if (CheckSelDownloads(currSel, stepList, fw84.HasSecondControlUnit, fw84.HasMci1, fw84.IsMci) != 0)
            {
                // The progress range is reported once, up front, as 0 to the total size of the
                // files named by the step list. DownloadProgress then climbs toward that total as
                // files are programmed.
                uint totalFileSize = BootProtocol8400.GetTotalFileSize(stepList, files8400);

                if (this.ProgressLimitsChanged != null)
                {
                    this.ProgressLimitsChanged(0, totalFileSize, string.Empty);
                }

                do
                {
                    // Running past the end of the list is treated like a failure and leads to the
                    // exit state. A list built by CheckSelDownloads with a non-zero result always
                    // ends in CExitState, so the loop normally stops there first.
                    if (stateStep >= stepList.Count)
                    {
                        success = false;
                    }
                    else
                    {
                        downloadState = stepList[stateStep];
                    }

                    // Any step that clears success, such as a failed file lookup or a failed
                    // ProgSingleCtrl, turns the next iteration into an exit. All later
                    // programming, verification and restart steps are then skipped.
                    if (!success)
                    {
                        downloadState = BootProtocol8400.DownloadStates.CExitState;
                    }

                    int returnValueTmp;
                    ILfwFileSingle loadFile;
                    switch (downloadState)
                    {
                        case BootProtocol8400.DownloadStates.CProgIntCu:
                            // program CU - internal space
                            if (2 != fw84.DoSomethingInternalCU)
                            {
                                // The file is looked up by selection bit 1. GetCheckedFile may
                                // clear success or set errorCode. A null result skips the step
                                // without touching the device, and a DoSomethingInternalCU value
                                // of 2 skips the step entirely.
                                loadFile = MultipleControllerHelper.GetCheckedFile(files8400, 1, ref success, ref errorCode);

                                if (loadFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load internal CU firmware", 43));
                                    // ProgSingleCtrl's return value overwrites LastError on every
                                    // programming step, so only the code from the last programmed
                                    // file survives. The call may also clear success, which ends
                                    // the run at the next iteration. The second argument is 1 here
                                    // and 2 in the external CU step.
                                    this.LastError = this.Bp8400.ProgSingleCtrl(this.ftdiAdapter, 1, BootProtocol8400.Components8400.C8400Cu, loadFile.FirmwareBuffer.ToArray(), loadFile.FirmwareSize, ref success);

                                    // The offset is advanced after the file is finished, so
                                    // progress for the next file starts from the combined size.
                                    // For example, files of 1000 and 3000 bytes bring the offset
                                    // to 4000.
                                    this.progressOffset += loadFile.FirmwareSize;
                                }
                            }

                            break;

                        case BootProtocol8400.DownloadStates.CProgExtCu:
                            // program CU - external space
                            if (2 != fw84.DoSomethingExternalCU)
                            {
                                // Same pattern as the internal CU step, but the file comes from
                                // selection bit 2 and is written with space argument 2. A
                                // DoSomethingExternalCU value of 2 skips the step.
                                loadFile = MultipleControllerHelper.GetCheckedFile(files8400, 2, ref success, ref errorCode);

                                if (loadFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load external CU firmware", 44));
                                    this.LastError = this.Bp8400.ProgSingleCtrl(this.ftdiAdapter, 2, BootProtocol8400.Components8400.C8400Cu, loadFile.FirmwareBuffer.ToArray(), loadFile.FirmwareSize, ref success);

                                    this.progressOffset += loadFile.FirmwareSize;
                                }
                            }

                            break;

                        case BootProtocol8400.DownloadStates.CProgIntBu:
                            // program BU - internal space
                            if (2 != fw84.DoSomethingBU)
                            {
                                // The BU file comes from selection bit 4 and is written to the BU
                                // component with space argument 1. A DoSomethingBU value of 2
                                // skips the step.
                                loadFile = MultipleControllerHelper.GetCheckedFile(files8400, 4, ref success, ref errorCode);

                                if (loadFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load BU firmware", 45));
                                    this.LastError = this.Bp8400.ProgSingleCtrl(this.ftdiAdapter, 1, BootProtocol8400.Components8400.C8400Bu, loadFile.FirmwareBuffer.ToArray(), loadFile.FirmwareSize, ref success);

                                    this.progressOffset += loadFile.FirmwareSize;
                                }
                            }

                            break;

                        case BootProtocol8400.DownloadStates.CProgIntCu2:
                            // program CU2 - internal space
                            if (2 != fw84.DoSomethingSecondCU)
                            {
                                // The 2nd CU file comes from selection bit 8. CheckSelDownloads
                                // adds this step only when the firmware reports a second control
                                // unit.
                                loadFile = MultipleControllerHelper.GetCheckedFile(files8400, 8, ref success, ref errorCode);

                                if (loadFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load 2nd CU firmware", 46));
                                    this.LastError = this.Bp8400.ProgSingleCtrl(this.ftdiAdapter, 1, BootProtocol8400.Components8400.C8400Cu2, loadFile.FirmwareBuffer.ToArray(), loadFile.FirmwareSize, ref success);

                                    this.progressOffset += loadFile.FirmwareSize;
                                }
                            }

                            break;

                        case BootProtocol8400.DownloadStates.CProgIntMci1:
                            // program MCI - internal space
                            if (2 != fw84.DoSomethingMci1)
                            {
                                // The MCI 1 file comes from selection bit 16. CheckSelDownloads
                                // adds this step only when the firmware reports MCI 1.
                                loadFile = MultipleControllerHelper.GetCheckedFile(files8400, 16, ref success, ref errorCode);

                                if (loadFile != null)
                                {
                                    this.SetMessage(new MessageHandler("Load Module firmware", 47));
                                    this.LastError = this.Bp8400.ProgSingleCtrl(this.ftdiAdapter, 1, BootProtocol8400.Components8400.C8400Mci1, loadFile.FirmwareBuffer.ToArray(), loadFile.FirmwareSize, ref success);

                                    this.progressOffset += loadFile.FirmwareSize;
                                }
                            }

                            break;

                        case BootProtocol8400.DownloadStates.CCheckFwCu:
                        {
                            // loaded firmware check cu
                            byte lastErrorTmp;
                            // The CU check passes only when both the protocol return value and the
                            // device's error byte are 0. Only a non-zero protocol return value is
                            // copied into errorCode. A non-zero error byte on its own produces the
                            // error message but leaves errorCode unchanged, so it does not alter
                            // Download's result.
                            returnValueTmp = this.Bp8400.CheckLoadedFw(this.ftdiAdapter, out lastErrorTmp, BootProtocol8400.Components8400.C8400Cu);

                            if (lastErrorTmp == 0 && returnValueTmp == 0)
                            {
                                this.SetMessage(new MessageHandler("Checked loaded firmware CU ... ok!", 25));
                            }
                            else
                            {
                                if (returnValueTmp != 0)
                                {
                                    errorCode = returnValueTmp;
                                }

                                this.SetMessage(new MessageHandler(lastErrorTmp, MessageQualityTypes.Error, "Checked loaded firmware CU ... NOT ok!", 8));
                            }

                            break;
                        }

                        case BootProtocol8400.DownloadStates.CCheckFwBu:
                        {
                            // loaded firmware check bu
                            byte lastErrorTmp;
                            // The BU check follows the same rule: both values must be 0 for ok,
                            // and only a non-zero protocol return value reaches errorCode.
                            returnValueTmp = this.Bp8400.CheckLoadedFw(this.ftdiAdapter, out lastErrorTmp, BootProtocol8400.Components8400.C8400Bu);

                            if (lastErrorTmp == 0 && returnValueTmp == 0)
                            {
                                this.SetMessage(new MessageHandler("Checked loaded firmware BU ... ok!", 26));
                            }
                            else
                            {
                                if (returnValueTmp != 0)
                                {
                                    errorCode = returnValueTmp;
                                }

                                this.SetMessage(new MessageHandler(lastErrorTmp, MessageQualityTypes.Error, "Checked loaded firmware BU ... NOT ok!", 8));
                            }

                            break;
                        }

                        case BootProtocol8400.DownloadStates.CCheckFwCu2:
                        {
                            // loaded firmware check cu2
                            byte lastErrorTmp;
                            // The 2nd CU check follows the same rule, so a device error byte alone
                            // is reported but does not make Download fail.
                            returnValueTmp = this.Bp8400.CheckLoadedFw(this.ftdiAdapter, out lastErrorTmp, BootProtocol8400.Components8400.C8400Cu2);

                            if (lastErrorTmp == 0 && returnValueTmp == 0)
                            {
                                this.SetMessage(new MessageHandler("Checked loaded firmware 2nd CU ... ok!", 27));
                            }
                            else
                            {
                                if (returnValueTmp != 0)
                                {
                                    errorCode = returnValueTmp;
                                }

                                this.SetMessage(new MessageHandler(lastErrorTmp, MessageQualityTypes.Error, "Checked loaded firmware 2nd CU ... NOT ok!", 8));
                            }

                            break;
                        }

                        case BootProtocol8400.DownloadStates.CCheckFwMci1:
                        {
                            // loaded firmware check mci1
                            byte lastErrorTmp;
                            // The MCI 1 check follows the same rule as the other verification
                            // steps.
                            returnValueTmp = this.Bp8400.CheckLoadedFw(this.ftdiAdapter, out lastErrorTmp, BootProtocol8400.Components8400.C8400Mci1);

                            if (lastErrorTmp == 0 && returnValueTmp == 0)
                            {
                                this.SetMessage(new MessageHandler("Checked loaded firmware MCI 1 ... ok!", 28));
                            }
                            else
                            {
                                if (returnValueTmp != 0)
                                {
                                    errorCode = returnValueTmp;
                                }

                                this.SetMessage(new MessageHandler(lastErrorTmp, MessageQualityTypes.Error, "Checked loaded firmware MCI 1 ... NOT ok!", 8));
                            }

                            break;
                        }

                        case BootProtocol8400.DownloadStates.CRestartBu:
                            // restart BU
                            if (4 == (currSel & 4) || ((currSel & 4) == 0 && doRestartBu > 0))
                            {
                                // This runs when BU is selected, or when it is not selected but
                                // doRestartBu is non-zero. StartComm2Loader uses the same
                                // condition to decide whether to put BU into loader mode, and it
                                // zeroes doRestartBu when it drops BU, so only a BU that was
                                // started gets restarted.
                                returnValueTmp = this.Bp8400.RestartBu(this.ftdiAdapter);
                                if (returnValueTmp != 0)
                                {
                                    errorCode = returnValueTmp;
                                }
                            }

                            break;

                        case BootProtocol8400.DownloadStates.CRestartCu2:
                            // restart CU2
                            if (8 == (currSel & 8) || ((currSel & 8) == 0 && doRestartCu2 > 0))
                            {
                                // The 2nd CU restart uses the same selected-or-restart-value rule
                                // that StartComm2Loader used to start it. A failed restart only
                                // sets errorCode and the loop goes on.
                                returnValueTmp = this.Bp8400.RestartCu2(this.ftdiAdapter);
                                if (returnValueTmp != 0)
                                {
                                    errorCode = returnValueTmp;
                                }
                            }

                            break;

                        // The MCI 1 restart needs no condition here, because CheckSelDownloads
                        // adds this step only when the firmware has MCI 1.
                        case BootProtocol8400.DownloadStates.CRestartMci1:
                            // restart mci1
                            returnValueTmp = this.Bp8400.RestartMci(this.ftdiAdapter, 1);
                            if (returnValueTmp != 0)
                            {
                                errorCode = returnValueTmp;
                            }

                            break;

                        // The CU restart step is always in the list and comes after the other
                        // restarts. CU is the one component StartComm2Loader always puts into
                        // loader mode.
                        case BootProtocol8400.DownloadStates.CRestartCu:
                            // restart CU
                            returnValueTmp = this.Bp8400.RestartCu(this.ftdiAdapter);
                            if (returnValueTmp != 0)
                            {
                                errorCode = returnValueTmp;
                            }

                            break;

                        // Only this state sets cancel. stateStep still advances once more, but the
                        // loop condition then ends the run.
                        case BootProtocol8400.DownloadStates.CExitState:
                            // exit loop
                            cancel = true;
                            break;

                        default:
                            // Any state without its own case marks failure, so the next iteration
                            // takes the exit path.
                            success = false; // safety first
                            break;
                    }

                    // The index advances after every state, including skipped programming steps
                    // whose DoSomething value is 2.
                    stateStep++;
                }
                while (!cancel);
            }

            // Clean up executed in msg thread! wait until all messages are sent!
            this.ClearMessages();

            // take last error occured during download
            if (this.LastError == 0)
            {
                // LastError holds the last ProgSingleCtrl code, or 0 left by GetCheckHwInfo.
                // errorCode from the checks and restarts is used only when that value is 0, so a
                // programming error takes precedence over a verification or restart error.
                this.LastError = errorCode;
            }

            return this.LastError == 0;
        }

        /// <summary>
        /// Gets or sets the last error.
        /// </summary>
        /// <value>
        /// The last error.
        /// </value>
        public int LastError { get; set; }

        /// <summary>
        /// Clears the messages.
        /// </summary>
        private void ClearMessages()
        {
            // The wait is bounded: at most three one-second sleeps, about 3 s, for the worker to
            // empty the queue. If messages remain after that, the method continues and the worker
            // delivers them later. Bp8400 must already exist, which Download ensures before any
            // call here.
            var counter = 0;

            // Clean up executed in msg thread! wait until all messages are sent!
            if (this.MessageThread != null && this.MessageThread.IsAlive)
            {
                // wait until message queue is empty
                while ((this.messageQueue != null) && (this.messageQueue.Count > 0) && (counter < 3))
                {
                    counter++;
                    Thread.Sleep(1000);
                }
            }

            // The handler is detached after the flush, so progress reports from this protocol
            // object no longer reach DownloadProgress.
            this.Bp8400.ProgressChangedEx -= this.ProgressChangedEx;
        }

        /// <summary>
        /// Disconnects from the module
        /// </summary>
        public bool Disconnect()
        {
            // Setting the flag lets the worker deliver up to five more messages and then stop.
            // Join waits at most 1000 ms, and the reference is cleared even if the thread is still
            // running, so Connect will start a fresh worker.
            if (this.MessageThread != null && this.MessageThread.IsAlive)
            {
                this.StopWorker = true;
                this.MessageThread.Join(1000);
                this.MessageThread = null;
            }

            // Success means the adapter exists and Close returned 0. Without a prior Connect there
            // is no adapter and the result is false.
            if (this.ftdiAdapter != null && this.ftdiAdapter.Close() == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets or sets a value indicating whether connected successfully [to loader].
        /// </summary>
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public bool Connected { get; set; }

        /// <summary>
        /// Starts the loader communication.
        /// </summary>
        /// <param name="ftHandle">The ft handle.</param>
        /// <param name="firmware8400">The firmware8400.</param>
        /// <param name="currSel">The curr sel.</param>
        /// <param name="doRestartBU">The do restart bu.</param>
        /// <param name="doRestartCU2">The do restart cu2.</param>
        /// <returns>0 or error code</returns>
        private int StartComm2Loader(FtdiAdapter ftHandle, IFirmware8400 firmware8400, ref ushort currSel, ref uint doRestartBU, 
                                     ref uint doRestartCU2)
        {
            // Components are started in a fixed order: CU, BU, 2nd CU, MCI 1. buOk and cu2Ok
            // become true when a component started or was not involved, and Connected is set only
            // when both are true. MCI 1 failures return early instead of going through those
            // flags.
            var buOk = false;
            var cu2Ok = false;

            // Start bootloader with mode: Download
            // CU
            int returnValue = this.Bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.C8400Cu);
            // CU must always start. A failure returns -109 at once without CleanUp, since no other
            // component has been started yet.
            if (returnValue == 0)
            {
                this.SetMessage(new MessageHandler("Communication with CU initiated.", 17));

                byte lastErrorTmp;
                // A last-error report needs GetLastError to return true and a non-zero byte. The
                // byte only produces a message; it does not stop the start sequence.
                if (this.Bp8400.GetLastError(ftHandle, out lastErrorTmp, BootProtocol8400.Components8400.C8400Cu) && 0 != lastErrorTmp)
                {
                    this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Last CU error: {0}", lastErrorTmp), 21, Convert.ToString(lastErrorTmp, CultureInfo.InvariantCulture)));
                }
            }
            else
            {
                returnValue = -109;
                this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Error, "Firmware download cannot be initiated. Firmware active?", 0));
                return returnValue;
            }

            // BU
            if (4 == (currSel & 4) || ((currSel & 4) == 0 && doRestartBU > 0))
            {
                // BU is started when selected, or when not selected but doRestartBU is non-zero.
                // For example, currSel 0x01 with doRestartBU 1 still starts BU, while currSel 0x01
                // with doRestartBU 0 skips the start and counts BU as ok.
                returnValue = this.Bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.C8400Bu);
                if (returnValue == 0)
                {
                    this.SetMessage(new MessageHandler("Communication with BU initiated.", 18));

                    byte lastErrorTmp;
                    if (this.Bp8400.GetLastError(ftHandle, out lastErrorTmp, BootProtocol8400.Components8400.C8400Bu) && 0 != lastErrorTmp)
                    {
                        this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Last BU error: {0}", lastErrorTmp), 22, Convert.ToString(lastErrorTmp, CultureInfo.InvariantCulture)));
                    }

                    buOk = true;
                }
                else
                {
                    returnValue = -110;
                    // The restart value decides what a BU start failure does. With 2 the method
                    // aborts with -110 after cleanup. With 3, BU is dropped and the sequence
                    // continues with a warning. Any other value leaves buOk false and continues,
                    // so Connected stays false and Download stops.
                    switch (doRestartBU)
                    {
                        case 2:
                            this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Error, "The system was not able to set BU to download mode.", 7));

                            if (firmware8400.HasSecondControlUnit && (8 == (currSel & 8)))
                            {
                                // Before aborting, the 2nd CU is started if it exists and is
                                // selected. CleanUp then restarts CU, and restarts the 2nd CU only
                                // when this start succeeded. BU is not restarted because it did
                                // not enter loader mode.
                                int returnValueTmp = this.Bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.C8400Cu2);
                                if (returnValueTmp == 0)
                                {
                                    this.SetMessage(new MessageHandler("Communication with 2nd CU initiated.", 19));

                                    cu2Ok = true;
                                }
                            }

                            this.CleanUp(ftHandle, true, false, cu2Ok, false);
                            return returnValue;

                        case 3:
                            // 65531 is 0xFFFB, every bit except 4, so BU drops out of the
                            // selection seen by GetCheckHwInfo and CheckSelDownloads. returnValue
                            // keeps -110 unless a later start overwrites it, yet Connected can
                            // still become true. Download then continues, and GetCheckHwInfo
                            // replaces LastError.
                            currSel = (ushort)(currSel & 65531);
                            doRestartBU = 0;
                            buOk = true;
                            this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Warning, "The system was not able to set BU to download mode. Communication with CU initiated.", 7));
                            break;
                    }
                }
            }
            else
            {
                // download possible through existing connection CU
                buOk = true;
            }

            // CU2
            if (firmware8400.HasSecondControlUnit)
            {
                // The 2nd CU is handled only when the firmware reports one. It is started when
                // selected, or when not selected but doRestartCU2 is non-zero, the same rule used
                // for BU.
                if (8 == (currSel & 8) || ((currSel & 8) == 0 && doRestartCU2 > 0))
                {
                    returnValue = this.Bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.C8400Cu2);
                    if (returnValue == 0)
                    {
                        this.SetMessage(new MessageHandler("Communication with 2nd CU initiated.", 19));

                        byte lastErrorTmp;
                        if (this.Bp8400.GetLastError(ftHandle, out lastErrorTmp, BootProtocol8400.Components8400.C8400Cu2) && 0 != lastErrorTmp)
                        {
                            this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Last error 2nd CU: {0}", lastErrorTmp), 23, Convert.ToString(lastErrorTmp, CultureInfo.InvariantCulture)));
                        }

                        cu2Ok = true;
                    }
                    else
                    {
                        // download KO
                        returnValue = -104;
                        // The same mode values apply as for BU. With 2 the method aborts with -104
                        // after restarting CU, BU when it was started above, and MCI 1 when
                        // present. With 3, bit 8 is cleared with 65527 (0xFFF7) and the sequence
                        // continues with a warning. Other values leave cu2Ok false.
                        switch (doRestartCU2)
                        {
                            case 2:
                                this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Error, "Firmware download cannot be initiated. Firmware active?", 7));

                                bool restartBu = false;
                                // This is the same condition that decided whether BU was started.
                                // After a mode 3 drop, bit 4 is clear and doRestartBU is 0, so BU
                                // is not restarted.
                                if (4 == (currSel & 4) || ((currSel & 4) == 0 && doRestartBU > 0))
                                {
                                    restartBu = true;
                                }

                                this.CleanUp(ftHandle, true, restartBu, false, firmware8400.HasMci1);
                                return returnValue;

                            case 3:
                                currSel = (ushort)(currSel & 65527);
                                doRestartCU2 = 0;
                                cu2Ok = true;
                                this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Warning, "The system was not able to set 2nd CU to download mode. Communication with CU initiated.", 7));
                                break;
                        }
                    }
                }
            }
            else if (8 == (currSel & 8))
            {
                // 2nd CU selected but not available
                returnValue = -105;
                // A selected 2nd CU that the firmware does not report ends the method with -105,
                // after restarting CU and BU when BU was started. Passing HasMci1 restarts MCI 1
                // whenever the firmware has one.
                this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Error, "2nd CU not configured.", 7));

                bool restartBu = false;
                if (4 == (currSel & 4) || ((currSel & 4) == 0 && doRestartBU > 0))
                {
                    restartBu = true;
                }

                this.CleanUp(ftHandle, true, restartBu, false, firmware8400.HasMci1);
                return returnValue;
            }
            else
            {
                // no 2nd CU involved
                cu2Ok = true;
            }

            // MCI1
            if (16 == (currSel & 16))
            {
                // A selected MCI 1 that the firmware does not report ends the method with -112.
                if (!firmware8400.HasMci1)
                {
                    returnValue = -112;
                    this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Error, "MCI 1 not configured.", 7));
                    // For MCI-type firmware only CU is restarted. Otherwise BU and 2nd CU are also
                    // restarted under the same conditions that started them. The restartMci
                    // argument is HasMci1, which is false on this path.
                    if (firmware8400.IsMci)
                    {
                        // just try to download the complete firmware and check fails
                        this.CleanUp(ftHandle, true, false, false, firmware8400.HasMci1);
                    }
                    else
                    {
                        bool restartBu = false;
                        if (4 == (currSel & 4) || ((currSel & 4) == 0 && doRestartBU > 0))
                        {
                            restartBu = true;
                        }

                        bool restartCu2 = false;
                        if (firmware8400.HasSecondControlUnit)
                        {
                            if (8 == (currSel & 8) || ((currSel & 8) == 0 && doRestartCU2 > 0))
                            {
                                restartCu2 = true;
                            }
                        }

                        this.CleanUp(ftHandle, true, restartBu, restartCu2, firmware8400.HasMci1);
                    }

                    return returnValue;
                }
                else
                {
                    // A successful MCI 1 start does not touch buOk or cu2Ok, so it has no effect
                    // on Connected.
                    returnValue = this.Bp8400.StartCommunication(ftHandle, BootProtocol8400.Components8400.C8400Mci1);
                    if (returnValue == 0)
                    {
                        this.SetMessage(new MessageHandler("Communication with MCI 1 initiated.", 20));

                        byte lastErrorTmp;
                        if (this.Bp8400.GetLastError(ftHandle, out lastErrorTmp, BootProtocol8400.Components8400.C8400Mci1) && 0 != lastErrorTmp)
                        {
                            this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Last error MCI 1: {0}", lastErrorTmp), 24, Convert.ToString(lastErrorTmp, CultureInfo.InvariantCulture)));
                        }
                    }
                    else
                    {
                        // download KO
                        returnValue = -111;
                        this.SetMessage(new MessageHandler(returnValue, MessageQualityTypes.Error, "Firmware download cannot be initiated. Firmware active?", 7));
                        // On an MCI 1 start failure the cleanup follows the same split as above:
                        // CU only for MCI-type firmware, otherwise BU and 2nd CU as well, plus MCI
                        // 1 when present.
                        if (firmware8400.IsMci)
                        {
                            // just try to download the complete firmware and check fails
                            this.CleanUp(ftHandle, true, false, false, firmware8400.HasMci1);
                        }
                        else
                        {
                            bool restartBu = false;
                            if (4 == (currSel & 4) || ((currSel & 4) == 0 && doRestartBU > 0))
                            {
                                restartBu = true;
                            }

                            bool restartCu2 = false;
                            if (firmware8400.HasSecondControlUnit)
                            {
                                if (8 == (currSel & 8) || ((currSel & 8) == 0 && doRestartCU2 > 0))
                                {
                                    restartCu2 = true;
                                }
                            }

                            this.CleanUp(ftHandle, true, restartBu, restartCu2, firmware8400.HasMci1);
                        }

                        return returnValue;
                    }
                }
            }

            // Reaching this point with both flags true is the only way Connected becomes true. A
            // mode 3 drop counts as ok for that flag.
            if (buOk && cu2Ok)
            {
                this.Connected = true;
            }

            // The result is 0 from the last successful start, or the -110 or -104 warning code
            // left by a mode 3 path when no later start overwrote it.
            return returnValue;
        }

        /// <summary>
        /// Processes the changed ex.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ProgressChangedEx(object sender, EventArgs e)
        {
            try
            {
                // The sender must be the BootProtocol8400 that raised the event, otherwise the
                // cast throws InvalidCastException. Both reading DownloadProgressEx and the
                // DownloadProgress setter, which calls ProgressChanged subscribers, run inside
                // this try. An ArgumentOutOfRangeException from either becomes error message -300
                // instead of propagating into the protocol code.
                this.DownloadProgress = ((BootProtocol8400)sender).DownloadProgressEx;
            }
            catch (ArgumentOutOfRangeException exp)
            {
                this.SetMessage(new MessageHandler(-300, MessageQualityTypes.Error, exp.ToString(), 8));
            }
        }

        /// <summary>
        /// Gets the check hw info.
        /// </summary>
        /// <param name="fw84">The fw84.</param>
        /// <param name="currSelTmp">The curr sel TMP.</param>
        /// <param name="doRestartBu">The do restart bu.</param>
        /// <param name="doRestartCu2">The do restart cu2.</param>
        /// <param name="files8400">The files8400.</param>
        /// <returns></returns>
        private int GetCheckHwInfo(IFirmware8400 fw84, ushort currSelTmp, uint doRestartBu, uint doRestartCu2, IEnumerable<ILfwFileSingle> files8400)
        {
            // content is filled by GetDeviceDataAddresses but is not read again in this method.
            var content = string.Empty;
            var bootInfoAdresses = new Boot8400Defines.BootInfoAdresses();
            var bootInfo = new Boot8400Defines.BootLoaderInfo();

            // Replace changes every ".xml" in the name, so "fw84.xml" becomes "fw84_Config.xml". A
            // name without ".xml" is passed on unchanged.
            string configpath = fw84.FullConfigFileName.Replace(".xml", "_Config.xml");

            // get boot loader information
            // CU
            var returnValue = this.Bp8400.GetDeviceDataAddresses(this.ftdiAdapter, ref content, ref bootInfoAdresses, BootProtocol8400.Components8400.C8400Cu);
            // Reading boot loader information takes two calls: the address table first, then the
            // loader info at PtLoaderInfo, and the second call runs only when the first returned
            // 0. bootInfoAdresses and bootInfo are reused for every component, and each read
            // overwrites them.
            if (returnValue == 0)
            {
                returnValue = this.Bp8400.GetDeviceDataLoaderInfo(this.ftdiAdapter, bootInfoAdresses.PtLoaderInfo, ref bootInfo, BootProtocol8400.Components8400.C8400Cu);
            }

            if (returnValue == 0)
            {
                // The CU hardware id check is skipped for MCI-type firmware. CheckHwInterfaceId
                // also receives the possibly reduced selection, the file list and the config path
                // derived above.
                if (!fw84.IsMci && !MultipleControllerHelper.CheckHwInterfaceId(fw84.HardwareInterfaceIdControlUnit, BootProtocol8400.Components8400.C8400Cu, currSelTmp, bootInfo.HwInterfaceId, files8400, configpath))
                {
                    this.SetMessage(new MessageHandler(-58, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Firmware does not match the target system (HW-Id (CU): {0}", bootInfo.HwInterfaceId), 7));

                    // The restart set mirrors what StartComm2Loader put into loader mode: CU
                    // always, BU and 2nd CU under their start conditions, and MCI 1 whenever the
                    // firmware has it.
                    bool restartBu = false;
                    if (4 == (currSelTmp & 4) || ((currSelTmp & 4) == 0 && doRestartBu > 0))
                    {
                        restartBu = true;
                    }

                    bool restartCu2 = false;
                    if (fw84.HasSecondControlUnit)
                    {
                        if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                        {
                            restartCu2 = true;
                        }
                    }

                    this.CleanUp(this.ftdiAdapter, true, restartBu, restartCu2, fw84.HasMci1);
                    return -58;
                }
                else
                {
                    // The message shows VersionNr.BuildNr, but only VersionNr is passed to the
                    // version comparison.
                    this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Boot loader version CU: {0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr), 13, string.Format(CultureInfo.InvariantCulture, "{0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr)));

                    // Boot loader version check for CU
                    if (!CheckBootLoaderVersion(fw84, files8400, BootProtocol8400.Components8400.C8400Cu, bootInfo.VersionNr))
                    {
                        // The D2 format pads both numbers, so version 3 build 7 appears as "03.07"
                        // in this message.
                        this.SetMessage(new MessageHandler(-114, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Boot loader does not match the selected firmware (Boot loader version CU: {0:D2}.{1:D2}; Version firmware: {2})", bootInfo.VersionNr, bootInfo.BuildNr, fw84.FullVersion), 7));

                        bool restartBu = false;
                        if (4 == (currSelTmp & 4) || ((currSelTmp & 4) == 0 && doRestartBu > 0))
                        {
                            restartBu = true;
                        }

                        bool restartCu2 = false;
                        if (fw84.HasSecondControlUnit)
                        {
                            if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                            {
                                restartCu2 = true;
                            }
                        }

                        this.CleanUp(this.ftdiAdapter, true, restartBu, restartCu2, fw84.HasMci1);
                        return -114;
                    }
                }
            }
            else
            {
                // CU error could not read information
                this.SetMessage(new MessageHandler(-108, MessageQualityTypes.Error, "Error when reading the boot loader information.", 7));

                // A failed read of the CU information ends the method with -108, after the same
                // restart set as the hardware id failure.
                bool restartBu = false;
                if (4 == (currSelTmp & 4) || ((currSelTmp & 4) == 0 && doRestartBu > 0))
                {
                    restartBu = true;
                }

                bool restartCu2 = false;
                if (fw84.HasSecondControlUnit)
                {
                    if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                    {
                        restartCu2 = true;
                    }
                }

                this.CleanUp(this.ftdiAdapter, true, restartBu, restartCu2, fw84.HasMci1);
                return -108;
            }

            // get BU boot loader information
            if (4 == (currSelTmp & 4))
            {
                // BU information is read only while bit 4 is still set. After a mode 3 drop in
                // StartComm2Loader, this block is skipped.
                returnValue = this.Bp8400.GetDeviceDataAddresses(this.ftdiAdapter, ref content, ref bootInfoAdresses, BootProtocol8400.Components8400.C8400Bu);
                if (returnValue == 0)
                {
                    returnValue = this.Bp8400.GetDeviceDataLoaderInfo(this.ftdiAdapter, bootInfoAdresses.PtLoaderInfo, ref bootInfo, BootProtocol8400.Components8400.C8400Bu);
                }

                if (returnValue == 0)
                {
                    if (!MultipleControllerHelper.CheckHwInterfaceId(fw84.HardwareInterfaceIdBaseUnit, BootProtocol8400.Components8400.C8400Bu, currSelTmp, bootInfo.HwInterfaceId, files8400, configpath))
                    {
                        // On a BU failure BU is always restarted (the true argument), since this
                        // path runs only when BU was selected and therefore started. The 2nd CU is
                        // restarted under its start condition.
                        this.SetMessage(new MessageHandler(-58, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Firmware does not match the target system (HW-Id (BU): {0}", bootInfo.HwInterfaceId), 7));
                        bool restartCu2 = false;
                        if (fw84.HasSecondControlUnit)
                        {
                            if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                            {
                                restartCu2 = true;
                            }
                        }

                        this.CleanUp(this.ftdiAdapter, true, true, restartCu2, fw84.HasMci1);
                        return -58;
                    }
                    else
                    {
                        this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Boot loader version BU: {0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr), 14, string.Format(CultureInfo.InvariantCulture, "{0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr)));

                        // Boot loader version check for BU
                        if (!CheckBootLoaderVersion(fw84, files8400, BootProtocol8400.Components8400.C8400Bu, bootInfo.VersionNr))
                        {
                            // A boot loader version outside the limits ends the method with -114,
                            // using the same restart set as the BU hardware id failure.
                            this.SetMessage(new MessageHandler(-114, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Boot loader does not match the selected firmware (Boot loader version BU: {0:D2}.{1:D2}; Version firmware: {2})", bootInfo.VersionNr, bootInfo.BuildNr, fw84.FullVersion), 7));
                            bool restartCu2 = false;
                            if (fw84.HasSecondControlUnit)
                            {
                                if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                                {
                                    restartCu2 = true;
                                }
                            }

                            this.CleanUp(this.ftdiAdapter, true, true, restartCu2, fw84.HasMci1);
                            return -114;
                        }
                    }
                }
                else
                {
                    // BU error could not read information
                    this.SetMessage(new MessageHandler(-108, MessageQualityTypes.Error, "Error when reading the boot loader information.", 7));

                    // A failed BU read ends the method with -108. BU is restarted unconditionally
                    // and the 2nd CU under its start condition.
                    bool restartCu2 = false;
                    if (fw84.HasSecondControlUnit)
                    {
                        if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                        {
                            restartCu2 = true;
                        }
                    }

                    this.CleanUp(this.ftdiAdapter, true, true, restartCu2, fw84.HasMci1);
                    return -108;
                }
            }

            // get 2nd CU boot loader information
            if (8 == (currSelTmp & 8) && fw84.HasSecondControlUnit)
            {
                // 2nd CU information is read only when it is selected and present. Its version
                // message comes before the hardware id check, and no boot loader version check
                // follows; CheckBootLoaderVersion has no case for this component anyway.
                returnValue = this.Bp8400.GetDeviceDataAddresses(this.ftdiAdapter, ref content, ref bootInfoAdresses, BootProtocol8400.Components8400.C8400Cu2);
                if (returnValue == 0)
                {
                    returnValue = this.Bp8400.GetDeviceDataLoaderInfo(this.ftdiAdapter, bootInfoAdresses.PtLoaderInfo, ref bootInfo, BootProtocol8400.Components8400.C8400Cu2);
                }

                if (returnValue == 0)
                {
                    this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Boot loader version 2nd CU: {0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr), 15, string.Format(CultureInfo.InvariantCulture, "{0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr)));

                    // is correct hw interface id available
                    if (!MultipleControllerHelper.CheckHwInterfaceId(fw84.HardwareInterfaceIdSecondControlUnit, BootProtocol8400.Components8400.C8400Cu2, currSelTmp, bootInfo.HwInterfaceId, files8400, configpath))
                    {
                        this.SetMessage(new MessageHandler(-58, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Firmware does not match the target system (HW-Id (2. CU): {0}", bootInfo.HwInterfaceId), 7));

                        // Every 2nd CU failure restarts CU, BU and 2nd CU regardless of selection,
                        // plus MCI 1 when present.
                        this.CleanUp(this.ftdiAdapter, true, true, true, fw84.HasMci1);
                        return -58;
                    }
                }
                else
                {
                    // 2nd CU error could not read information
                    this.SetMessage(new MessageHandler(-108, MessageQualityTypes.Error, "Error when reading the boot loader information.", 7));
                    this.CleanUp(this.ftdiAdapter, true, true, true, fw84.HasMci1);
                    return -108;
                }
            }

            // get MCI boot loader information
            if (16 == (currSelTmp & 16) && fw84.HasMci1)
            {
                // MCI 1 information is read only when it is selected and present. Here the
                // hardware id is checked before the version message is sent, which is the reverse
                // of the CU order.
                returnValue = this.Bp8400.GetDeviceDataAddresses(this.ftdiAdapter, ref content, ref bootInfoAdresses, BootProtocol8400.Components8400.C8400Mci1);
                if (returnValue == 0)
                {
                    returnValue = this.Bp8400.GetDeviceDataLoaderInfo(this.ftdiAdapter, bootInfoAdresses.PtLoaderInfo, ref bootInfo, BootProtocol8400.Components8400.C8400Mci1);
                }

                if (returnValue == 0)
                {
                    // is correct hw interface id available
                    if (!MultipleControllerHelper.CheckHwInterfaceId(fw84.HardwareInterfaceIdMci1, BootProtocol8400.Components8400.C8400Mci1, currSelTmp, bootInfo.HwInterfaceId, files8400, configpath))
                    {
                        this.SetMessage(new MessageHandler(-58, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Firmware does not match the target system (HW-Id (MCI 1) : {0}", bootInfo.HwInterfaceId), 7));
                        // For MCI-type firmware only CU and MCI 1 are restarted. Otherwise BU and
                        // 2nd CU are added under their start conditions.
                        if (fw84.IsMci)
                        {
                            // just try to download the complete firmware and check fails
                            this.CleanUp(this.ftdiAdapter, true, false, false, true);
                        }
                        else
                        {
                            bool restartBu = false;
                            if (4 == (currSelTmp & 4) || ((currSelTmp & 4) == 0 && doRestartBu > 0))
                            {
                                restartBu = true;
                            }

                            bool restartCu2 = false;
                            if (fw84.HasSecondControlUnit)
                            {
                                if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                                {
                                    restartCu2 = true;
                                }
                            }

                            this.CleanUp(this.ftdiAdapter, true, restartBu, restartCu2, true);
                        }

                        return -58;
                    }

                    this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Boot loader version MCI 1: {0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr), 16, string.Format(CultureInfo.InvariantCulture, "{0}.{1}", bootInfo.VersionNr, bootInfo.BuildNr)));

                    // Boot loader version check for MCI1
                    if (!CheckBootLoaderVersion(fw84, files8400, BootProtocol8400.Components8400.C8400Mci1, bootInfo.VersionNr))
                    {
                        this.SetMessage(new MessageHandler(-114, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Boot loader does not match the selected firmware (Boot loader version MCI: {0:D2}.{1:D2}; Version firmware: {2})", bootInfo.VersionNr, bootInfo.BuildNr, fw84.FullVersion), 7));

                        bool restartCu2 = false;
                        if (fw84.HasSecondControlUnit)
                        {
                            if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                            {
                                restartCu2 = true;
                            }
                        }

                        bool restartBu = false;
                        if (4 == (currSelTmp & 4) || ((currSelTmp & 4) == 0 && doRestartBu > 0))
                        {
                            restartBu = true;
                        }

                        this.CleanUp(this.ftdiAdapter, true, restartBu, restartCu2, true);
                        return -114;
                    }
                }
                else
                {
                    // MCI error could not read information
                    this.SetMessage(new MessageHandler(-108, MessageQualityTypes.Error, "Error when reading the boot loader information.", 7));
                    // A failed MCI 1 read uses the same split between MCI-type and other firmware
                    // as the hardware id failure, and returns -108.
                    if (fw84.IsMci)
                    {
                        // just try to download the complete firmware and check fails
                        this.CleanUp(this.ftdiAdapter, true, false, false, true);
                    }
                    else
                    {
                        bool restartBu = false;
                        if (4 == (currSelTmp & 4) || ((currSelTmp & 4) == 0 && doRestartBu > 0))
                        {
                            restartBu = true;
                        }

                        bool restartCu2 = false;
                        if (fw84.HasSecondControlUnit)
                        {
                            if (8 == (currSelTmp & 8) || ((currSelTmp & 8) == 0 && doRestartCu2 > 0))
                            {
                                restartCu2 = true;
                            }
                        }

                        this.CleanUp(this.ftdiAdapter, true, restartBu, restartCu2, true);
                    }

                    return -108;
                }
            }

            // Every failing branch returns early, so reaching this line means the last read
            // returned 0 and the result is 0.
            return returnValue;
        }

        /// <summary>
        /// Checks the boot loader version.
        /// </summary>
        /// <param name="fw">The fw.</param>
        /// <param name="files8400">The files8400.</param>
        /// <param name="components8400">The components8400.</param>
        /// <param name="version">The version.</param>
        /// <returns>
        ///   <c>true</c> if [is valid] [the specified firmware]; otherwise, <c>false</c>.
        /// </returns>
        private static bool CheckBootLoaderVersion(IFirmware8400 fw, IEnumerable<ILfwFileSingle> files8400, BootProtocol8400.Components8400 components8400, uint version)
        {
            // Limits come from the file's MinBootLoaderVersion string when one is set, and
            // otherwise from the firmware's own properties, each gated by its own flag. Example:
            // "Boot-10-20" gives min 10 and max 20, so versions 9 and 21 fail while 10 through 20
            // pass. A non-empty string that does not parse skips the check completely, without
            // falling back to the properties. Components without a case return true.
            switch (components8400)
            {
                case BootProtocol8400.Components8400.C8400Cu:
                    // The file for selection bit 1, the internal CU image, supplies the CU limits.
                    ILfwFileSingle minCuFile = MultipleControllerHelper.GetValidFile(files8400, 1);
                    if (minCuFile != null && !string.IsNullOrEmpty(minCuFile.MinBootLoaderVersion))
                    {
                        // OSLoader-9307: Boot Loader Version in the LFW has to be used!
                        uint[] versions = GetBootLoaderVersionFromLfw(minCuFile.MinBootLoaderVersion);
                        if ((null != versions) && (versions.Length == 2))
                        {
                            // min boot loader version necessary
                            if (version < versions[0])
                            {
                                return false;
                            }

                            // max boot loader version necessary
                            if (version > versions[1])
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Minimum and maximum have separate flags, so either bound can be enforced
                        // alone. With both flags off, every version passes.
                        if (fw.CheckCUBootLoaderVersion)
                        {
                            // min boot loader version necessary
                            if (version < fw.BootLoaderCUMinVersion)
                            {
                                return false;
                            }
                        }

                        if (fw.CheckCuBootLoaderMaxVersion)
                        {
                            // max boot loader version necessary
                            if (version > fw.BootLoaderCuMaxVersion)
                            {
                                return false;
                            }
                        }
                    }

                    break;
                case BootProtocol8400.Components8400.C8400Bu:
                    // The file for selection bit 4 supplies the BU limits, and the same parsing
                    // and fallback rules apply as for the CU.
                    ILfwFileSingle minBuFile = MultipleControllerHelper.GetValidFile(files8400, 4);
                    if (minBuFile != null && !string.IsNullOrEmpty(minBuFile.MinBootLoaderVersion))
                    {
                        uint[] versions = GetBootLoaderVersionFromLfw(minBuFile.MinBootLoaderVersion);
                        if ((null != versions) && (versions.Length == 2))
                        {
                            // min boot loader version necessary
                            if (version < versions[0])
                            {
                                return false;
                            }

                            // max boot loader version necessary
                            if (version > versions[1])
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        if (fw.CheckBUBootLoaderVersion)
                        {
                            // min boot loader version necessary
                            if (version < fw.BootLoaderBUMinVersion)
                            {
                                return false;
                            }
                        }

                        if (fw.CheckBuBootLoaderMaxVersion)
                        {
                            // max boot loader version necessary
                            if (version > fw.BootLoaderBuMaxVersion)
                            {
                                return false;
                            }
                        }
                    }

                    break;
                case BootProtocol8400.Components8400.C8400Mci1:
                    // The file for selection bit 16 supplies the MCI 1 limits, with the same rules
                    // as for the CU.
                    ILfwFileSingle minMciFile = MultipleControllerHelper.GetValidFile(files8400, 16);
                    if (minMciFile != null && !string.IsNullOrEmpty(minMciFile.MinBootLoaderVersion))
                    {
                        // OSLoader-9307: Boot Loader Version in the LFW has to be used!
                        uint[] versions = GetBootLoaderVersionFromLfw(minMciFile.MinBootLoaderVersion);
                        if ((null != versions) && (versions.Length == 2))
                        {
                            // min boot loader version necessary
                            if (version < versions[0])
                            {
                                return false;
                            }

                            // max boot loader version necessary
                            if (version > versions[1])
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        if (fw.CheckMciBootLoaderVersion)
                        {
                            // min boot loader version necessary
                            if (version < fw.BootLoaderMciMinVersion)
                            {
                                return false;
                            }
                        }

                        if (fw.CheckMciBootLoaderMaxVersion)
                        {
                            // max boot loader version necessary
                            if (version > fw.BootLoaderMciMaxVersion)
                            {
                                return false;
                            }
                        }
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Gets the boot loader version information from the given value of a LFW file. 
        /// </summary>
        /// <param name="minBootLoaderVersion">Given value of a element MinBootloaderVersion in LFD file</param>
        /// <returns>First value = Min version; Second value Max version</returns>
        private static uint[] GetBootLoaderVersionFromLfw(string minBootLoaderVersion)
        {
            // Null or empty input returns null, and CheckBootLoaderVersion then skips the
            // string-based check.
            if (string.IsNullOrEmpty(minBootLoaderVersion))
            {
                return null;
            }

            uint[] bootLoaderVersion = new uint[2];

            try
            {
                // The "Boot-" prefix is matched without regard to case. Strings without it return
                // null.
                if (minBootLoaderVersion.StartsWith("Boot-", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Trim(char.MinValue) strips NUL characters from both ends. Splitting on '-'
                    // must give exactly three parts: "Boot-10-20" yields "Boot", "10" and "20",
                    // while "Boot-10" or "Boot-1-2-3" return null.
                    string[] versions = minBootLoaderVersion.Trim(char.MinValue).Split(new char[] { Convert.ToChar("-") });
                    if ((null != versions) && (versions.Length == 3))
                    {
                        uint localBootLoaderVersion;
                        // A part that does not parse as an unsigned integer stays 0. "Boot-x-20"
                        // gives [0, 20], and "Boot-10-x" gives [10, 0], which makes every version
                        // above 0 fail the maximum check.
                        if (uint.TryParse(versions[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out localBootLoaderVersion))
                        {
                            bootLoaderVersion[0] = localBootLoaderVersion;
                        }

                        if (uint.TryParse(versions[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out localBootLoaderVersion))
                        {
                            bootLoaderVersion[1] = localBootLoaderVersion;
                        }

                        // The returned array always has two elements: index 0 is the minimum and
                        // index 1 is the maximum.
                        return bootLoaderVersion;
                    }
                }
            }
            catch (Exception)
            {
                // default value in case of error
                return null;
            }

            return null;
        }

        /// <summary>
        /// Prepares the selected target for firmware download.
        /// </summary>
        /// <param name="currSelTmp">The curr sel TMP.</param>
        /// <param name="stepList">The step list.</param>
        /// <param name="has2NdCu">if set to <c>true</c> [has2 nd cu].</param>
        /// <param name="hasMci1">if set to <c>true</c> [has MCI1].</param>
        /// <param name="isTypeMci">if set to <c>true</c> [is type MCI].</param>
        /// <returns></returns>
        private static int CheckSelDownloads(ushort currSelTmp, List<BootProtocol8400.DownloadStates> stepList, bool has2NdCu, bool hasMci1, bool isTypeMci)
        {
            // The list is cleared first, and its order is fixed regardless of bit order: CU
            // programming and check, BU, 2nd CU, MCI 1, then restarts of BU, 2nd CU, MCI 1 and CU,
            // then exit. Example: 0x05 on non-MCI firmware without a 2nd CU or MCI 1 gives
            // ProgIntCu, CheckFwCu, ProgIntBu, CheckFwBu, RestartBu, RestartCu, Exit.
            stepList.Clear();

            // program CU - internal space
            if (1 == (currSelTmp & 1))
            {
                stepList.Add(BootProtocol8400.DownloadStates.CProgIntCu);
            }

            // program CU - external space
            if (2 == (currSelTmp & 2))
            {
                stepList.Add(BootProtocol8400.DownloadStates.CProgExtCu);
            }

            // check loaded firmware CU
            if ((1 == (currSelTmp & 1)) || (2 == (currSelTmp & 2)))
            {
                // One CU verification step covers both the internal and the external CU image.
                stepList.Add(BootProtocol8400.DownloadStates.CCheckFwCu);
            }

            // program BU - internal space
            if (4 == (currSelTmp & 4))
            {
                stepList.Add(BootProtocol8400.DownloadStates.CProgIntBu);

                // check loaded firmware BU
                stepList.Add(BootProtocol8400.DownloadStates.CCheckFwBu);
            }

            // program CU2 - internal space
            if (8 == (currSelTmp & 8))
            {
                // check if 2nd CU is available in this FW -> if not: reject download
                if (!has2NdCu)
                {
                    // Returning 0 leaves a partly filled list, and Download does not run any of
                    // it.
                    return 0;
                }

                stepList.Add(BootProtocol8400.DownloadStates.CProgIntCu2);

                // check loaded firmware CU2
                stepList.Add(BootProtocol8400.DownloadStates.CCheckFwCu2);
            }

            // program MCI - internal space
            if (16 == (currSelTmp & 16))
            {
                // check if MCI1 is available in this FW -> if not: reject download
                if (!hasMci1)
                {
                    return 0;
                }

                stepList.Add(BootProtocol8400.DownloadStates.CProgIntMci1);

                // check loaded firmware MCI1
                stepList.Add(BootProtocol8400.DownloadStates.CCheckFwMci1);
            }

            // restart selected options
            if (!isTypeMci)
            {
                // restart BU
                stepList.Add(BootProtocol8400.DownloadStates.CRestartBu);
            }

            // The restart steps depend on the hardware flags, not on the selection. Download's
            // restart cases then apply the selected-or-restart-value condition for BU and 2nd CU.
            if (has2NdCu)
            {
                // restart CU2
                stepList.Add(BootProtocol8400.DownloadStates.CRestartCu2);
            }

            if (hasMci1)
            {
                // restart MCI1
                stepList.Add(BootProtocol8400.DownloadStates.CRestartMci1);
            }

            // restart CU
            stepList.Add(BootProtocol8400.DownloadStates.CRestartCu);

            // exit
            stepList.Add(BootProtocol8400.DownloadStates.CExitState);

            // The selection itself is returned as an int, so any non-empty selection that passed
            // the availability checks gives a non-zero result.
            return currSelTmp;
        }

        /// <summary>
        /// Cleans up the after stop of the loader
        /// </summary>
        /// <param name="ftHandle">The ft handle.</param>
        /// <param name="restartCu">if set to <c>true</c> [restart cu].</param>
        /// <param name="restartBu">if set to <c>true</c> [restart bu].</param>
        /// <param name="restartCu2">if set to <c>true</c> [restart cu2].</param>
        /// <param name="restartMci">if set to <c>true</c> [restart mci].</param>
        private void CleanUp(FtdiAdapter ftHandle, bool restartCu, bool restartBu, bool restartCu2, bool restartMci)
        {
            // Send last message sure!
            if (this.MessageThread != null && this.MessageThread.IsAlive)
            {
                // wait until message queue is empty
                while ((this.messageQueue != null) && (this.messageQueue.Count > 0))
                {
                    // The wait has no limit: while the worker is alive, it sleeps 500 ms at a time
                    // until the queue is empty, so the error messages queued just before are
                    // dispatched before the components are restarted.
                    Thread.Sleep(500);
                }
            }

            // Components are restarted in the order BU, 2nd CU, MCI 1, CU, and the return codes
            // are ignored, so a failed restart does not change the error the caller reports.
            if (restartBu)
            {
                this.Bp8400.RestartBu(ftHandle);
            }

            if (restartCu2)
            {
                this.Bp8400.RestartCu2(ftHandle);
            }

            if (restartMci)
            {
                this.Bp8400.RestartMci(ftHandle, 1);
            }

            if (restartCu)
            {
                this.Bp8400.RestartCu(ftHandle);
            }
        }

        /// <summary>
        /// Handles the message.
        /// </summary>
        protected void MessageHandling()
        {
            // number of try loops
            int count = 0;
            // Without a stop request count stays 0 and the loop runs indefinitely. It ends when
            // the queue is empty while StopWorker is set, or after five dequeues made after the
            // stop request, even if messages remain.
            do
            {
                if (this.messageQueue == null)
                {
                    // messages are not enqueued - worker thread can be stopped now
                    return;
                }

                // Count is read without the lock, so it may already be stale by the time Dequeue
                // runs; the catch below covers that case.
                if (this.messageQueue.Count == 0)
                {
                    // no message available
                    if (this.StopWorker)
                    {
                        // new messages can't be enqueued - worker thread can be stopped now
                        return;
                    }

                    // wait a little to suppress high cpu load
                    Thread.Sleep(10);
                }
                else
                {
                    // new message available - dequeue before stopping the worker thread
                    try
                    {
                        // number of already happened loops
                        if (this.StopWorker)
                        {
                            // count grows only while a stop is pending. With StopWorker set and
                            // messages still queued, the fifth such dequeue ends the loop.
                            count++;
                        }

                        // for normal tasks to get new messages caused by the dequeued one
                        Thread.Sleep(0);
                        // Dequeue on an empty queue throws InvalidOperationException, which is
                        // caught and the loop continues.
                        lock (this.messageQueue)
                        {
                            // Setting Message raises NewMsg on this thread, so a slow subscriber
                            // delays every message behind it.
                            this.Message = this.messageQueue.Dequeue();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            while (count < 5);  // stop after 5 further messages once stopping was requested
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize is called after cleanup, although the class declares no
            // finalizer.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.MessageThread != null)
                {
                    if (this.MessageThread.IsAlive)
                    {
                        // Abort ends the worker without delivering queued messages. The adapter is
                        // not closed here; Disconnect does that.
                        this.MessageThread.Abort();
                    }

                    // Clearing the reference lets a later Connect on this instance start a new
                    // worker.
                    this.MessageThread = null;
                }
            }
        }
    }
}
