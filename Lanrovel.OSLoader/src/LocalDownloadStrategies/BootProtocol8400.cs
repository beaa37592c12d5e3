/*
 * Runs the 8400 bootloader protocol over an IBootProtocolCommunicationAdapter. It opens
 * communication with a component, reads device data and memory, erases flash, programs it in
 * blocks, checks the loaded firmware and restarts components. Each device operation first maps its
 * Components8400 value to a gateway number (0 for the CU; 2, 3, 4, 6 or 7 for the others), then
 * exchanges a one-byte command plus payload through SyncWrite and SyncRead. SyncWrite frames the
 * payload with ExtendMsg: a start tag, a 16-bit length, an optional gateway byte and an optional
 * CRC. SyncRead reads the 3-byte header through GetReceiveDataLength, then the rest of the frame,
 * and strips header, gateway byte and CRC. The crc flag given to the constructor applies to every
 * frame in both directions, and all traces and status messages go to the shared message queue
 * through SetMessage.
 */
#pragma warning disable 1591
#pragma warning disable 1571
#pragma warning disable 1573
#pragma warning disable 108

using System.Linq;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    #region Using directives.

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    using Lanrovel.Engineering;
    using Lanrovel.Engineering.Firmware.Contracts.Model;

    #endregion

    #region class BootProtocol8400

    /// <summary>
    /// The procedural descriptions for the 8400 communication with the bootloader to download and start the firmware in flash are provided in this class.
    /// </summary>
    
    internal class BootProtocol8400
    {

        #region internal enums

        /// <summary>
        /// 8400 component types for communication
        /// </summary>
        public enum Components8400 : int
        {
            /// <summary>
            /// Values start at 1. C8400Mci2 matches no case in any of this class's gateway mapping
            /// switches, so those methods reject it without sending anything. StartCommunication
            /// then returns -1, GetLastError returns false, and the other methods return their
            /// preset error value or null.
            /// </summary>
            C8400Cu = 1,
            C8400Bu,
            C8400Cu2,
            C8400Mci1,
            C8400Mci2,
            CEeprom,
            CFpga

        } ;

        /// <summary>
        /// Download State to perform next state/task
        /// </summary>
        
        public enum DownloadStates :int
        {
            /// <summary>
            /// CExitState is 0 and the remaining states count up from 1 in declaration order. In
            /// this class, GetTotalFileSize is the only reader, and it adds a size only for the
            /// CProg states; check and restart states contribute nothing.
            /// </summary>
            CExitState = 0,
            CProgIntCu = 1,
            CProgExtCu,
            CProgIntBu,
            CProgIntCu2,
            CProgIntMci1,
            CCheckFwCu,
            CCheckFwBu,
            CCheckFwCu2,
            CCheckFwMci1,
            CRestartBu,
            CRestartCu2,
            CRestartMci1,
            CRestartCu,
            CProgEeprom,
            CCheckEeprom,
            CRestartEeprom,
            CProgFpga,
            CCheckFpga,
            CRestartFpga
        }

        /// <summary>
        /// Bit numbers in header of a bootloader downloadprotocol massage.
        /// </summary>
        private enum MsgHeaderT : int
        {
            /// <summary>
            /// These values match the byte positions that ExtendMsg writes into a frame header:
            /// start tag 0x5e at index 0, length high byte at 1, length low byte at 2, and the
            /// gateway byte at 3 when a subcomponent is addressed.
            /// </summary>
            C8400MsgStartTag = 0,
            C8400MsgLengthHigh = 1,
            C8400MsgLengthLow = 2,
            C8400MsgGateway = 3
        }
        #endregion

        #region fields

        /// <summary>
        /// Flash selector read by EraseFlash and Download8400Bin to choose the internal-flash
        /// command bytes. Any value other than CInternFlash or CExternFlash makes both methods
        /// return their preset error before anything is sent.
        /// </summary>
        public const int CInternFlash = 1;

        /// <summary>
        /// Flash selector for the external-flash command bytes. EraseExternalFlash passes it to
        /// EraseFlash.
        /// </summary>
        public const int CExternFlash = 2;

        /// <summary>
        /// Header bytes before every payload: the start tag and two length bytes. The length field
        /// in the header counts everything after these three bytes, so SyncRead rebuilds the full
        /// frame length as length field plus 3.
        /// </summary>
        private const uint C8400MsgHeaderSize = 3;

        /// <summary>
        /// Header size when a gateway byte follows the three base header bytes. SyncRead and
        /// ExtendMsg use it as the payload offset for any gateway above 0.
        /// </summary>
        private const uint C8400MsgHeaderSizeGateway = 4;

        /// <summary>Prefix of traced send frames.</summary>
        private const string TraceSend = "Send:";

        /// <summary>Prefix of traced received frames.</summary>
        private const string TraceReceive = "Receive:";

        /// <summary>The boot protocol 8400 for bootprotocol specific task (Visitor Pattern).</summary>
        private readonly IBootProtocol8400 bootProtocol;

        /// <summary>
        /// Queue for storing messages to be logged to file
        /// </summary>
        private readonly Queue<IMessageHandler> messageQueue;

        /// <summary>
        /// When true, ExtendMsg appends two CRC bytes to each sent frame, and SyncRead expects two
        /// extra bytes and verifies them. Every SyncRead call in this class passes this field, so
        /// both directions always agree.
        /// </summary>
        private readonly bool crc;
        
        #endregion
        
        #region constructor methods

        /// <summary>
        ///     Initializes a new instance of the <see cref="BootProtocol8400"/> class.
        /// Class constructor
        /// </summary>
        /// <param name="bootProtocol8400">Contains all the required support data for the boot procol.</param>
        /// <param name="messageQueueIn">Contains the message Queue to operate on.</param>
        /// <param name="crcOn">If <c>true</c> crc is on, else off</param>
        public BootProtocol8400(IBootProtocol8400 bootProtocol8400, Queue<IMessageHandler> messageQueueIn, bool crcOn)
        {
            // Both the protocol data and the queue are stored as given. A null queue is accepted;
            // SetMessage then drops every message instead of failing.
            this.bootProtocol = bootProtocol8400;

            this.messageQueue = messageQueueIn;
            crc = crcOn;
        }

        #endregion

        #region properties

        //
        // State or status change events
        //

        /// <summary>
        /// EventHandler for progressChange
        /// </summary>
        public event EventHandler ProgressChangedEx;


        /// <summary>
        /// Progress of subdevice download in bytes
        /// </summary>
        public uint DownloadProgressEx
        {
            // Returns the byte count last stored by Download8400Bin, that is, the number of
            // firmware bytes acknowledged so far for the current component.
            get
            {
                return this.downloadProgressEx;
            }

            set
            {
                // The value is stored before the event is raised, so a handler that reads
                // DownloadProgressEx sees the new count.
                this.downloadProgressEx = value;
                // With no subscriber the event field is null, and Invoke throws
                // NullReferenceException. That exception is swallowed here, so setting the
                // progress works whether or not anyone listens. Exceptions of other types thrown
                // by a handler still propagate to Download8400Bin.
                try
                {
                    ProgressChangedEx.Invoke(this, new EventArgs());
                }
                catch (NullReferenceException)
                {
                }
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Enqueues a Message to be logged to file
        /// </summary>
        /// <param name="messageHandler">Message to be logged to file</param>
        private void SetMessage (MessageHandler messageHandler )
        {
            // A null queue silently discards the message, so the protocol methods work the same
            // with or without logging.
            if (this.messageQueue == null)
            {
                return;
            }

            // A handler already waiting in the queue is not added again; Contains uses the default
            // equality comparer of the handler type.
            if (this.messageQueue.Contains(messageHandler))
            {
                return;
            }

            // The queue object itself is the lock, so only code that locks on the same queue
            // instance is serialized against this Enqueue.
            lock (this.messageQueue)
            {
               this.messageQueue.Enqueue(messageHandler);
            }
        }


        /// <summary>
        /// Start a communication on the specified sub device.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adapter</param>
        /// <param name="comp">Component id</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int StartCommunication(IBootProtocolCommunicationAdapter ftHandle, Components8400 comp)
        {
            // Pending receive bytes are discarded first, so leftovers from an earlier exchange
            // cannot be read as the header of the reply to this start command.
            ftHandle.ClearRxBuffer();

            // The defaults are applied for every component. The subdevice cases below then replace
            // the read timeout with a component-specific bootloader timeout before the shared send
            // block runs.
            ftHandle.SetReadWriteTimeouts(this.bootProtocol.ReadTimeout, this.bootProtocol.WriteTimeout);
            ftHandle.SetFlowCtrl(this.bootProtocol.BaudRate);

            var res = -1;
            uint gateWay = 0;

            // Each subdevice case sets its gateway number and timeout, then jumps with goto case
            // to the shared C8400Cu block, which sends the start command. C8400Mci2 or any
            // undefined value matches no case, so the switch ends and -1 is returned with no
            // traffic.
            switch (comp)
            {
                case Components8400.C8400Bu:
                    gateWay = 2;
                    ftHandle.SetReadWriteTimeouts(
                        this.bootProtocol.BootLoaderTimeoutBaseUnit,
                        this.bootProtocol.WriteTimeout);
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    gateWay = 3;
                    ftHandle.SetReadWriteTimeouts(
                        this.bootProtocol.BootLoaderTimeoutSecondControlUnit,
                        this.bootProtocol.WriteTimeout);
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    gateWay = 4;
                    ftHandle.SetReadWriteTimeouts(
                        this.bootProtocol.BootLoaderTimeoutMci1,
                        this.bootProtocol.WriteTimeout);
                    goto case Components8400.C8400Cu;
                // EEPROM and FPGA use the default read timeout again, so their only difference
                // from the CU path is the gateway number.
                case Components8400.CEeprom:
                    gateWay = 6;
                    ftHandle.SetReadWriteTimeouts(this.bootProtocol.ReadTimeout, this.bootProtocol.WriteTimeout);
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    gateWay = 7;
                    ftHandle.SetReadWriteTimeouts(this.bootProtocol.ReadTimeout, this.bootProtocol.WriteTimeout);
                    goto case Components8400.C8400Cu;

                case Components8400.C8400Cu:
                {

                    var buffer = new byte[1];
                    buffer[0] = 0x02; // Start communication command

                    // Send
                    uint retSync = this.SyncWrite(ftHandle, buffer, 1, gateWay);

                    // SyncWrite reports the payload length, not the frame length, after a complete
                    // write, so 1 here means the whole framed command went out.
                    if (1 == retSync)
                    {
                        buffer[0] = 0x00;

                        // Receive
                        var retsync = this.SyncRead(ftHandle, buffer, 1, gateWay, this.crc);

                        if (1 == retsync)
                        {
                            // Only a one-byte reply of 0xa0 counts as success. Any other single
                            // byte leaves res at -1, which is distinct from the two communication
                            // error codes set below.
                            if (buffer[0] == 0xa0)
                            {
                                res = 0;
                            }
                        }
                        else
                        {
                            // A failed read, a CRC failure, or a reply whose payload is not
                            // exactly one byte all end here.
                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                        }
                    }
                    else
                    {
                        res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendMr8400Ok;
                    }

                    // After talking to a subdevice, the longer bootloader read timeout is replaced
                    // by the default again, so later exchanges with the CU do not inherit it. The
                    // CU path already runs with the defaults.
                    if (Components8400.C8400Cu != comp)
                    {
                        ftHandle.SetReadWriteTimeouts(
                            this.bootProtocol.ReadTimeout,
                            this.bootProtocol.WriteTimeout);
                    }

                    return res;
                }
            }

            // Reached only for components with no case in the switch, returning the initial -1.
            return res;
        }

        /// <summary>
        /// Reads the last error of the addressed component
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="lastError">Last error</param>
        /// <param name="comp">Component id</param>
        /// <returns>
        /// operation result:
        /// true if there no errors, false otherwise
        /// </returns>
        public bool GetLastError(IBootProtocolCommunicationAdapter ftHandle, out byte lastError, Components8400 comp)
        {
            // lastError is 0 on every failure path, so callers must check the return value before
            // trusting it.
            lastError = 0;
            bool retVal;

            // Same component-to-gateway mapping as the other device methods. Unlike
            // StartCommunication, the read timeout is not changed here.
            uint gatewaySlave = 0;
            switch (comp)
            {
                case Components8400.C8400Bu:
                    gatewaySlave = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    gatewaySlave = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    gatewaySlave = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    gatewaySlave = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    gatewaySlave = 7;
                    goto case Components8400.C8400Cu;
                // Components without a mapping return false before anything is sent.
                default:
                    return false;

                case Components8400.C8400Cu:
                {
                    var txBuffer = new byte[1];
                    txBuffer[0] = 0x1a; // get last error command

                    // Send
                    var txLen = 1;
                    uint retSync = this.SyncWrite(ftHandle, txBuffer, (uint)txLen, gatewaySlave);

                    // txLen is the payload length of one byte; SyncWrite returns it only when the
                    // whole frame was written.
                    if ((uint)txLen == retSync)
                    {
                        var rxBuffer = new byte[2];
                        var rxLen = 2;

                        // Receive
                        var retsync = this.SyncRead(ftHandle, rxBuffer, (uint)rxLen, gatewaySlave, this.crc);
                        // The reply must carry exactly two payload bytes. One byte, or a frame
                        // that fails the CRC check (reported as 0), gives false.
                        if ((uint)rxLen == retsync)
                        {
                            // The first reply byte must be the tag 0xb3; only then is the second
                            // byte taken as the error value.
                            if (rxBuffer[0] == 0xb3)
                            {
                                lastError = rxBuffer[1];
                                retVal = true;
                            }
                            else
                            {
                                retVal = false;
                            }
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Restart CU in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int RestartCu(IBootProtocolCommunicationAdapter ftHandle)
        {
            // Sends the restart command to the CU through RestartInFlash and records the outcome
            // in the message queue. The returned code is passed through unchanged.
            var ret = this.RestartInFlash(ftHandle, Components8400.C8400Cu);

            if (ret == 0)
            {
                // The success text and message number depend on the firmware type: IFirmwarei300
                // firmware is reported as an option unit restart, all other firmware as a CU
                // restart.
                if (this.bootProtocol.Firmware is IFirmwarei300)
                {
                    SetMessage(new MessageHandler("Restart Option Unit", 64));
                }
                else
                {
                    SetMessage(new MessageHandler("Restart CU", 29));
                }
            }
            else
            {
                // The failure message carries the error code from RestartInFlash, so the log shows
                // which step failed.
                SetMessage(new MessageHandler(ret, MessageQualityTypes.StatusMessage, "CU restart failed!", 8));
            }

            return ret;
        }

        /// <summary>
        /// Restart BU in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int RestartBu(IBootProtocolCommunicationAdapter ftHandle)
        {
            // Restarts the base unit through gateway 2 and logs success or the failure code.
            var ret = this.RestartInFlash(ftHandle, Components8400.C8400Bu);

            if (ret == 0)
            {
                SetMessage(new MessageHandler("Restart BU", 30));
            }
            else
            {
                SetMessage(new MessageHandler(ret, MessageQualityTypes.StatusMessage, "BU restart failed!", 8));
            }

            return ret;
        }

        /// <summary>
        /// Restart 2nd CU in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int RestartCu2(IBootProtocolCommunicationAdapter ftHandle)
        {
            // Restarts the second CU through gateway 3 and logs the result.
            var ret = this.RestartInFlash(ftHandle, Components8400.C8400Cu2);

            if (ret == 0)
            {
                SetMessage(new MessageHandler("Restart 2nd CU", 31));
            }
            else
            {
                SetMessage(new MessageHandler(ret, MessageQualityTypes.StatusMessage, "2nd CU restart failed!", 8));
            }

            return ret;
        }

        /// <summary>
        /// Restart MCI in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="mciIndex">Index of the MCI</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int RestartMci(IBootProtocolCommunicationAdapter ftHandle, int mciIndex)
        {
            // The preset parameter error is returned for every index other than 1. Index 2 leaves
            // the switch without sending, so it also returns this code and logs the failure text
            // for MCI 1.
            var ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadDataParameterMr8400Ok;

            switch (mciIndex)
            {
                case 1:
                    ret = this.RestartInFlash(ftHandle, Components8400.C8400Mci1);
                    break;

                case 2:
                    break;
            }

            // The log text names MCI 1 regardless of mciIndex, because only index 1 reaches the
            // device.
            if (ret == 0)
            {
                SetMessage(new MessageHandler("Restart MCI 1", 32));
            }
            else
            {
                SetMessage(
                    new MessageHandler(
                        ret, 
                        MessageQualityTypes.StatusMessage, 
                        "MCI 1 restart failed!", 
                        8));
            }

            return ret;
        }

        /// <summary>
        /// Restart Eeprom in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int RestartEeprom(IBootProtocolCommunicationAdapter ftHandle)
        {
            // Restarts the EEPROM component through gateway 6 and logs the result.
            var ret = this.RestartInFlash(ftHandle, Components8400.CEeprom);

            if (ret == 0)
            {
                SetMessage(new MessageHandler("Restart EEPROM", 72));
            }
            else
            {
                SetMessage(
                    new MessageHandler(
                        ret, 
                        MessageQualityTypes.StatusMessage, 
                        "EEPROM restart failed!", 
                        8));
            }

            return ret;
        }

        /// <summary>
        /// Restart FPGA in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int RestartFpga(IBootProtocolCommunicationAdapter ftHandle)
        {
            // Restarts the FPGA component through gateway 7 and logs the result.
            var ret = this.RestartInFlash(ftHandle, Components8400.CFpga);

            if (ret == 0)
            {
                SetMessage(new MessageHandler("Restart FPGA", 73));
            }
            else
            {
                SetMessage(new MessageHandler(ret,
                    MessageQualityTypes.StatusMessage,
                    "FPGA restart failed!",
                    8));
            }

            return ret;
        }

        /// <summary>
        /// Restart subComponent in flash
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="comp">Subcomponent to be restartet</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        private int RestartInFlash(IBootProtocolCommunicationAdapter ftHandle, Components8400 comp)
        {
            // -1 is returned for components without a mapping. It is also returned when every
            // attempt ended in a NACK within the first three and no other code was set.
            var res = -1;

            uint subdevice = 0;
            switch (comp)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return res;
                case Components8400.C8400Cu:
                {
                    var buffer = new byte[1];
                    buffer[0] = 0x61;

                    // Each 0xa1 reply and each failed read increments nackCount. The loop runs
                    // while nackCount is at most 3, so the command is sent at most four times.
                    // Example: four NACK replies in a row raise nackCount to 4 on the fourth,
                    // which sets the NACK error and ends the loop.
                    var nackCount = 0;

                    do
                    {
                        // Send
                        uint retSync = this.SyncWrite(ftHandle, buffer, 1, subdevice);

                        if (1 == retSync)
                        {
                            var rxBuffer = new byte[1];

                            // Receive
                            var retsync = this.SyncRead(ftHandle, rxBuffer, 1, subdevice, this.crc);

                            if (1 == retsync)
                            {
                                // 0xa0 is the only reply that ends the loop with success.
                                if (rxBuffer[0] == 0xa0)
                                {
                                    res = 0;
                                    break;
                                }
                                else
                                {
                                    // A NACK before the fourth leaves res unchanged and resends
                                    // the same command.
                                    if (rxBuffer[0] == 0xa1)
                                    {
                                        nackCount++;
                                        if (nackCount > 3)
                                        {
                                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400NackInsteadOfValidResponseMr8400Ok;
                                            SetMessage(
                                                new MessageHandler(
                                                    res,
                                                    MessageQualityTypes.StatusMessage,
                                                    "NACK instead of valid response",
                                                    9));
                                        }
                                    }
                                    else
                                    {
                                        // Any reply byte other than 0xa0 or 0xa1 stops the retries
                                        // at once with the communication check error.
                                        res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                                        SetMessage(
                                            new MessageHandler(
                                                res,
                                                MessageQualityTypes.StatusMessage,
                                                "Unkonwn data received",
                                                9));
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A failed or wrong-length read is retried like a NACK. If it
                                // happens on the last attempt, the send error code is returned.
                                res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendCuMr8400Ok;
                                nackCount++;
                            }
                        }
                        else
                        {
                            // A write that does not complete is not retried; the method returns
                            // immediately.
                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendCuMr8400Ok;
                            return res;
                        }
                    }
                    while (nackCount <= 3);

                    return res;
                }
            }
        }

        /// <summary>
        /// Reads the informations like version, device id and the ekz string of the device.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="ekz">The device id from the device</param>
        /// <param name="infoAddresses">The info addresses of the ftdi
        /// communication adatper</param>
        /// <param name="comp">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int GetDeviceDataAddresses(
            IBootProtocolCommunicationAdapter ftHandle,
            ref string ekz,
            ref Boot8400Defines.BootInfoAdresses infoAddresses,
            Components8400 comp)
        {
            // Returns 0 only when both the device ID query and the info-address query succeed. A
            // failed second query overrides a successful first one, and a well-formed reply with
            // the wrong tag is reported as a device data error.
            var res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400GetDeviceDataMr8400Ok;
            
            // Same mapping as the other methods. An unmapped component returns the preset device
            // data error without changing ekz or infoAddresses.
            var subdevice = 0u;
            switch (comp)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return res;
                case Components8400.C8400Cu:
                {
                    // The outputs are reset before any traffic, so any failure leaves an empty ekz
                    // and all four addresses at 0.
                    ekz = string.Empty;
                    infoAddresses = new Boot8400Defines.BootInfoAdresses
                        {
                            PtLoaderInfo = 0, PtHwInfo = 0, PtFwInfo = 0, PtExtFwInfo = 0
                        };

                    var buffer = new byte[1];
                    // First query: command 0x18, whose reply carries the tag 0xb0 followed by the
                    // device ID text.
                    buffer[0] = 0x18;

                    uint txLen = 1;

                    // Send
                    uint retSync = this.SyncWrite(ftHandle, buffer, txLen, subdevice);

                    if (txLen == retSync)
                    {
                        // The receive buffer holds at most nine payload bytes. A longer reply
                        // makes SyncRead's copy throw and return 0, which leads to the
                        // communication check error below.
                        var rxBuffer = new byte[9];

                        // Receive
                        var retsync = this.SyncRead(ftHandle, rxBuffer, 9, subdevice, this.crc);

                        // More than one byte is needed, because the first byte is the tag. A reply
                        // with only the tag goes to the error branch.
                        if (1 < retsync)
                        {
                            if (rxBuffer[0] == 0xb0)
                            {
                                var encoder = new ASCIIEncoding();
                                
                                // The bytes after the tag are decoded as ASCII. Example: a full
                                // nine-byte reply gives an eight-character ekz from bytes 1 to 8.
                                ekz = encoder.GetString(rxBuffer, 1, (int)retsync - 1);
                                res = 0;
                            }
                        }
                        else
                        {
                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                        }
                    }
                    else
                    {
                        res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendMr8400Ok;
                    }

                    // firstRes keeps the outcome of the ID query. res is reset so that only a
                    // correct second reply can turn it back into firstRes.
                    var firstRes = res;
                    res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400GetDeviceDataMr8400Ok;
                    // The same one-byte buffer is reused for the second command, 0x1d, which asks
                    // for the info addresses.
                    buffer[0] = 0x1d;
                    txLen = 1;
                    retSync = this.SyncWrite(ftHandle, buffer, txLen, subdevice);

                    // Send
                    if (txLen == retSync)
                    {
                        // The CU reply is one tag byte plus four 32-bit addresses, 17 bytes. A
                        // subdevice reply carries one address less, so 13 bytes are expected for
                        // any gateway above 0.
                        uint rxLen = 4 * 4 + 1;

                        // Addition length on gateway functions
                        if (0 < subdevice)
                        {
                            rxLen -= 4;
                        }

                        var rxBuffer = new byte[rxLen];

                        // Receive
                        var retsync = this.SyncRead(ftHandle, rxBuffer, (uint)rxLen, subdevice, this.crc);

                        // The reply must have exactly the expected payload length; a shorter or
                        // longer one gives the communication check error.
                        if (rxLen == retsync)
                        {
                            if (rxBuffer[0] == 0xb5)
                            {
                                // Each address is read with BitConverter in host byte order at
                                // offsets 1, 5 and 9 after the 0xb5 tag. Casting the signed value
                                // to uint keeps its bit pattern.
                                infoAddresses.PtLoaderInfo = (uint)BitConverter.ToInt32(rxBuffer, 1);
                                infoAddresses.PtHwInfo = (uint)BitConverter.ToInt32(rxBuffer, 1 + 4);
                                infoAddresses.PtFwInfo = (uint)BitConverter.ToInt32(rxBuffer, 1 + 8);
                                // Only the CU reply has the fourth address, so PtExtFwInfo stays 0
                                // for every subdevice.
                                if (subdevice == 0)
                                {
                                    infoAddresses.PtExtFwInfo = (uint)BitConverter.ToInt32(rxBuffer, 1 + 12);
                                }

                                // Success of the second query hands back the first query's result,
                                // so a failed ID read still fails the call.
                                res = firstRes;
                            }
                        }
                        else
                        {
                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                        }
                    }
                    else
                    {
                        res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendMr8400Ok;
                    }
                }
                    return res;
            }
        }

        /// <summary>
        /// Gets a specific memory area from the device.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="memoryAddress">THe address where the memory begins</param>
        /// <param name="memorySize">Size of the memory in bytes.</param>
        /// <param name="comp">Subcomponent addressed</param>
        /// <returns>
        /// The memory read, or <c>null</c> on failure
        /// </returns>
        public byte[] GetMemory(IBootProtocolCommunicationAdapter ftHandle, uint memoryAddress, int memorySize, Components8400 comp)
        {
            // memory stays null unless a correct reply arrives. Null is returned for an unmapped
            // component, a zero address, a failed exchange or a wrong tag.
            byte[] memory = null;
            var subdevice = 0u;
            switch (comp)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return null;
                case Components8400.C8400Cu:
                {
                    // Address 0 skips the exchange and returns null.
                    if (memoryAddress != 0)
                    {
                        // Request layout: command 0x1b at index 0, the address at indexes 1 to 4,
                        // and the byte count at indexes 5 to 8.
                        var buffer = new byte[9];

                        buffer[0] = 0x1b;
                        // The address bytes are copied in host byte order, but the size bytes are
                        // reversed first. On a little-endian host, memorySize 256 becomes 00 00 01
                        // 00 at indexes 5 to 8, while address 0x1000 becomes 00 10 00 00 at
                        // indexes 1 to 4.
                        BitConverter.GetBytes(memoryAddress).CopyTo(buffer, 1);
                        var memSizeBytes = BitConverter.GetBytes(memorySize);
                        Array.Reverse(memSizeBytes);
                        memSizeBytes.CopyTo(buffer, 5);

                        // Send
                        var txLen = 9;
                        uint retSync = this.SyncWrite(ftHandle, buffer, (uint)txLen, subdevice);

                        if ((uint)txLen == retSync)
                        {
                            // The expected reply is the tag byte followed by exactly memorySize
                            // data bytes.
                            var rxBuffer = new byte[1 + memorySize];
                            var rxLen = 1 + memorySize;

                            // Receive
                            var retsync = this.SyncRead(ftHandle, rxBuffer, (uint)rxLen, subdevice, this.crc);

                            if (rxLen == (int)retsync)
                            {
                                // A correct-length reply with a tag other than 0xb4 leaves memory
                                // null, so the method still returns null.
                                if (rxBuffer[0] == 0xb4)
                                {
                                    memory = new byte[memorySize];
                                    // The tag is dropped and only the requested bytes are
                                    // returned, so the result length equals memorySize.
                                    Buffer.BlockCopy(rxBuffer, 1, memory, 0, memorySize);
                                }
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }

                    return memory;
                }
            }
        }

        /// <summary>
        /// Gets the device data loader infos.
        /// </summary>
        /// <param name="ftHandle">The fth.</param>
        /// <param name="loaderInfoAddress">The loader info address.</param>
        /// <param name="loaderInfo">The loader info.</param>
        /// <param name="comp">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int GetDeviceDataLoaderInfo(
            IBootProtocolCommunicationAdapter ftHandle,
            uint loaderInfoAddress,
            ref Boot8400Defines.BootLoaderInfo loaderInfo,
            Components8400 comp)
        {
            // Reads the 16-byte loader info block with the same read command and layout that
            // GetMemory uses. A zero address or an unmapped component returns the preset device
            // data error without traffic.
            var res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400GetDeviceDataMr8400Ok;
            var subdevice = 0u;
            switch (comp)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return res;
                case Components8400.C8400Cu:
                {
                    if (loaderInfoAddress != 0)
                    {
                        var buffer = new byte[9];

                        buffer[0] = 0x1b;
                        BitConverter.GetBytes(loaderInfoAddress).CopyTo(buffer, 1);
                        // The value 16 written here is the byte count to read, reversed the same
                        // way as GetMemory's size. loaderInfo is filled only from a reply of
                        // exactly 17 bytes.
                        var loaderInfoAddr = BitConverter.GetBytes(16);
                        Array.Reverse(loaderInfoAddr);
                        loaderInfoAddr.CopyTo(buffer, 5);

                        // Send
                        var txLen = 9;
                        uint retSync = this.SyncWrite(ftHandle, buffer, (uint)txLen, subdevice);

                        if ((uint)txLen == retSync)
                        {
                            var rxBuffer = new byte[16 + 1];
                            var rxLen = 16 + 1;

                            // Receive
                            var retsync = this.SyncRead(ftHandle, rxBuffer, (uint)rxLen, subdevice, this.crc);

                            if (rxLen == (int)retsync)
                            {
                                if (rxBuffer[0] == 0xb4)
                                {
                                    // The four 32-bit fields follow the 0xb4 tag at offsets 1, 5,
                                    // 9 and 13, read in host byte order. loaderInfo is untouched
                                    // on any failure.
                                    loaderInfo.VersionNr = BitConverter.ToUInt32(rxBuffer, 1);
                                    loaderInfo.BuildNr = BitConverter.ToUInt32(rxBuffer, 1 + 4);
                                    loaderInfo.SwInterfaceId = BitConverter.ToUInt32(rxBuffer, 1 + 8);
                                    loaderInfo.HwInterfaceId = BitConverter.ToUInt32(rxBuffer, 1 + 12);

                                    res = 0;
                                }
                            }
                            else
                            {
                                // A read of the wrong length, or a CRC failure reported as 0,
                                // gives the communication check error.
                                res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                            }
                        }
                        else
                        {
                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendMr8400Ok;
                        }
                    }

                    return res;
                }
            }
        }

        /// <summary>
        /// Gets the device hardware data.
        /// </summary>
        /// <param name="ftHandle">The fth.</param>
        /// <param name="loaderHwAddress">The loader hw address.</param>
        /// <param name="hwInfo">The hw information.</param>
        /// <param name="comp">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int GetDeviceDataHwInfo(
            IBootProtocolCommunicationAdapter ftHandle,
            uint loaderHwAddress,
            ref Boot8400Defines.BootHwInfo hwInfo,
            Components8400 comp)
        {
            // Reads the 12-byte hardware info block with the same read command as GetMemory. A
            // zero loaderHwAddress or an unmapped component returns the preset device data error
            // and sends nothing.
            var res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400GetDeviceDataMr8400Ok;
            var subdevice = 0u;
            switch (comp)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return res;
                case Components8400.C8400Cu:
                {
                    if (loaderHwAddress != 0)
                    {
                        var buffer = new byte[9];

                        buffer[0] = 0x1b;
                        BitConverter.GetBytes(loaderHwAddress).CopyTo(buffer, 1);
                        // 4 * 3 = 12 is the byte count to read, for three 32-bit words, reversed
                        // like the other size fields.
                        var loaderHwInfoAddr = BitConverter.GetBytes(4 * 3);
                        Array.Reverse(loaderHwInfoAddr);
                        loaderHwInfoAddr.CopyTo(buffer, 5);

                        // Send
                        uint txLen = 9;
                        uint retSync = this.SyncWrite(ftHandle, buffer, txLen, subdevice);

                        if (txLen == retSync)
                        {
                            var rxBuffer = new byte[4 * 3 + 1];
                            var rxLen = 4 * 3 + 1;

                            // Receive
                            var retsync = this.SyncRead(ftHandle, rxBuffer, (uint)rxLen, subdevice, this.crc);

                            if (rxLen == (int)retsync)
                            {
                                if (rxBuffer[0] == 0xb4)
                                {
                                    // Three words follow the tag at offsets 1, 5 and 9. hwInfo
                                    // keeps its previous contents when the tag is not 0xb4.
                                    hwInfo.U32CpuId = BitConverter.ToUInt32(rxBuffer, 1);
                                    hwInfo.U32IntFlashSize = BitConverter.ToUInt32(rxBuffer, 1 + 4);
                                    hwInfo.U32InfoFromEeprom = BitConverter.ToUInt32(rxBuffer, 1 + 8);
                                    res = 0;
                                }
                            }
                            else
                            {
                                res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                            }
                        }
                        else
                        {
                            res = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendMr8400Ok;
                        }
                    }

                    return res;
                }
            }
        }

        /// <summary>
        /// Performs a non-blocking send of a block of binary data passed.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="buffer">The buffer to store the send data in.</param>
        /// <param name="size">The number of bytes the user wishes to send.</param>
        /// <param name="gateway">Gateway to subComponent</param>
        /// <returns>Sync write status</returns>
        private uint SyncWrite(IBootProtocolCommunicationAdapter ftHandle, byte[] buffer, uint size, uint gateway)
        {
            // SyncWrite frames the payload, traces the frame as hex, writes it and reports how
            // much went out.
            byte[] newMsg = null;

            uint exLength = 0;

            ExtendMsg(buffer, size, gateway, ref newMsg, ref exLength, this.crc);

            // "Send:" is padded to the length of "Receive:" plus one, nine characters, so send and
            // receive traces line up. Example: the start command to the CU without CRC is traced
            // as "Send:    5E 00 01 02 ".
            var traceLog = TraceSend.PadRight(TraceReceive.Length + 1);

            for (uint i = 0; i < exLength; i++)
            {
                var byteVal = string.Format(CultureInfo.InvariantCulture, "{0:X2}", newMsg[i]);
                byteVal = byteVal + " ";
                traceLog = traceLog + byteVal;
            }

            // The trace is queued before the write, so a frame is logged even when the adapter
            // fails to send it.
            SetMessage(
                new MessageHandler(
                    0,
                    MessageQualityTypes.DebugMessage,
                    traceLog,
                    99));

            IFtdiAdapterResultHandler res = ftHandle.Write(newMsg, (int)exLength);

            // A nonzero adapter status reports 0 bytes, which every caller treats as a send
            // failure.
            if (res.Status != 0)
            {
                return 0;
            }

            // A complete frame write returns the payload size, not the frame length, so callers
            // can compare against their own command length. Example: a one-byte command to gateway
            // 2 with CRC is a 7-byte frame and returns 1.
            if (res.Value == exLength)
            {
                return size;
            }

            // Otherwise the raw number of frame bytes written is returned.
            return res.Value;
        }

        /// <summary>
        /// Performs a non-blocking receive of a block of binary data passed.
        /// </summary>
        /// <param name="ftHandle">The ftdi communication adatper</param>
        /// <param name="buffer">The buffer to store the received data in.</param>
        /// <param name="size">The number of bytes the user wishes to receive.</param>
        /// <param name="gateway">Function Switch</param>
        /// <param name="checkCrc">if set to <c>true</c> [check CRC].</param>
        /// <returns>Sync read status</returns>
        private uint SyncRead(
            IBootProtocolCommunicationAdapter ftHandle,
            byte[] buffer,
            uint size,
            uint gateway,
            bool checkCrc)
        {
            // exLength is the full frame length expected for a payload of size bytes. Example:
            // size 1 to gateway 2 with CRC gives 1 + 3 + 1 + 2 = 7.
            var exLength = size + C8400MsgHeaderSize;
            if (gateway > 0)
            {
                exLength++;
            }

            // add CRC length
            if (checkCrc)
            {
                exLength += 2;
            }


            // Reads and checks only the 3-byte header. Its Value is the length field, which counts
            // the bytes after the header.
            var actLen = this.GetReceiveDataLength(ftHandle);

            // A header read failure or framing error returns 0 without reading further.
            if (actLen.Status != 0)
            {
                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage, 
                        string.Format(CultureInfo.InvariantCulture, "Status reading frame start: {0}", actLen.Status),
                        99));

                return 0;
            }

            var sizeLen = actLen.Value;
            
            // The length field is compared with the expected length minus the header. A larger
            // value is only traced, and the read below still uses the device's length. Example:
            // with exLength 7, a length field of 4 passes silently.
            if (actLen.Value > exLength - 3)
            {
                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage, 
                        string.Format(CultureInfo.InvariantCulture, "More data than expected: 'size in frame' {0} >  'expected'{1}", actLen.Value, exLength - 3),
                        99));
            }

            // Exactly the advertised number of bytes is requested, so the next frame is not
            // consumed.
            IFtdiAdapterResultHandler retRead = ftHandle.Read(sizeLen);

            if (retRead.Status != 0)
            {
                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage,
                        string.Format(CultureInfo.InvariantCulture, "Status reading frame data: {0}", retRead.Status),
                        99));

                return 0;
            }

            // lenAct is the full frame length as the device sent it: header plus length field.
            uint lenAct = sizeLen + C8400MsgHeaderSize;

            // A mismatch with the expected frame length is only logged. Whether the payload length
            // fits is settled later by the return value or the copy.
            if (exLength != lenAct)
            {
                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage,
                        string.Format(CultureInfo.InvariantCulture, "Length mismatch: defined: {0}, send: {1}", exLength, lenAct),
                        99));
            }

            // Only a complete read of the advertised bytes is unpacked into the caller's buffer.
            if (sizeLen == retRead.Value)
            {
                var trashHeaderData = new byte[lenAct];
                // Header and data are joined back into one frame so the CRC check and the trace
                // cover the bytes exactly as received.
                Buffer.BlockCopy(actLen.Data.ToArray(), 0, trashHeaderData, 0, 3);
                Buffer.BlockCopy(retRead.Data.ToArray(), 0, trashHeaderData, 3, (int)retRead.Value);
                // The receive prefix is padded to nine characters, matching the send trace.
                var traceTrashHeaderData = TraceReceive.PadRight(TraceReceive.Length + 1);

                for (var i = 0U; i < trashHeaderData.Length; i++)
                {
                    var byteVal = string.Format(CultureInfo.InvariantCulture, "{0:X2}", trashHeaderData[i]);
                    byteVal = byteVal + " ";
                    traceTrashHeaderData = traceTrashHeaderData + byteVal;
                }

                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage,
                        traceTrashHeaderData,
                        99));

                // The payload starts after 3 header bytes, or after 4 when a gateway byte is
                // present.
                uint addData = C8400MsgHeaderSize;
                if (0 < gateway)
                {
                    addData = C8400MsgHeaderSizeGateway;
                }

                // resData is the payload length. Example: a one-byte reply through a gateway with
                // CRC has length field 4, lenAct 7, and resData 7 - 4 - 2 = 1.
                var resData = lenAct - addData;

                if (checkCrc)
                {
                    // The two CRC bytes at the end are excluded from the copied payload.
                    resData -= 2;
                    // A failed checksum is traced and reported as 0 bytes received.
                    if (!Crc16Ibm.CheckChecksum(trashHeaderData))
                    {
                        SetMessage(
                            new MessageHandler(
                                0,
                                MessageQualityTypes.DebugMessage,
                                "Checksum failed",
                                99));
                        return 0;
                    }
                }

                // When the device sends more payload than the caller's buffer holds, BlockCopy
                // throws. The exception is traced and 0 is returned. Example: a three-byte payload
                // for a one-byte buffer ends here.
                try
                {
                    Buffer.BlockCopy(trashHeaderData, (int) addData, buffer, 0, (int) resData);
                }
                catch (Exception exception)
                {
                    SetMessage(
                        new MessageHandler(
                            0,
                            MessageQualityTypes.DebugMessage,
                            string.Format(CultureInfo.InvariantCulture, "Exception during copy buffer {0}",
                                exception.Message),
                            99));
                    return 0;
                }

                // The returned count can be smaller than the requested size; each caller compares
                // it with the length it needs.
                return resData;
            }

            // Reached when the data read returned fewer bytes than the header announced.
            SetMessage(
                new MessageHandler(
                    0,
                    MessageQualityTypes.DebugMessage,
                    string.Format(CultureInfo.InvariantCulture, "Received: {0}, Expected: {1}", retRead.Value, actLen.Value),
                    99));

            var traceTrash = TraceReceive.PadRight(TraceReceive.Length + 1);
           
            // For a partial read, the frame is traced and the full frame length lenAct is
            // returned, header included, rather than a payload count. Nothing is copied into the
            // caller's buffer.
            if (retRead.Value > 0)
            {
                var trash = new byte[lenAct];
                Buffer.BlockCopy(actLen.Data.ToArray(), 0, trash, 0, 3);
                Buffer.BlockCopy(retRead.Data.ToArray(), 0, trash, 3, (int)retRead.Value);

                for (var i = 0; i < trash.Length; i++)
                {
                    var byteVal = string.Format(CultureInfo.InvariantCulture, "{0:X2}", trash[i]);
                    byteVal = byteVal + " ";
                    traceTrash = traceTrash + byteVal;
                }

                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage,
                        traceTrash,
                        99));

                return (uint)trash.Length;
            }

            // When no data bytes arrived, an empty trace line is logged and 0 is returned.
            SetMessage(
                new MessageHandler(
                    0,
                    MessageQualityTypes.DebugMessage,
                    traceTrash,
                    99));

            return retRead.Value;
        }
        
        /// <summary>
        /// Replaces the receive method of the interface. Calling the read method first with
        /// the packet size (always 3) and retrieving the data length from that and reads
        /// as well the data packets as expected. If there was a problem the status is not 0.
        /// </summary>
        /// <returns>The read data length.</returns>
        public IFtdiAdapterResultHandler GetReceiveDataLength(IBootProtocolCommunicationAdapter ftHandle)
        {
            // The result starts with status 0x11, value 0 and no data, so every path that does not
            // reach the success branch reports a nonzero status.
            var ret = new BootProtocolCommunicationAdapter()
                {
                    Data = null,
                    Value = 0,
                    Status = 0x11
                };

            // The header is always read as three bytes: start tag, length high byte and length low
            // byte.
            IFtdiAdapterResultHandler readBuffer = ftHandle.Read(3);

            if (readBuffer.Status != 0)
            {
                return ret;
            }

            // Both the reported count and the actual data count must be 3. Otherwise the header is
            // traced as a problem and the failure status stays in place.
            if ((readBuffer.Value == 3) && (readBuffer.Data.Count == 3))
            {
                // The first byte must be the 0x5e start tag that ExtendMsg also writes.
                if (readBuffer.Data[0] == 0x5e)
                {
                    // The length is big-endian: high byte at index 1, low byte at index 2.
                    // Example: header 5E 01 02 gives 0x0102 = 258.
                    ret.Value = readBuffer.Data[2];
                    ret.Value |= (uint)readBuffer.Data[1] << 8;
                    // The header bytes are kept so SyncRead can rebuild the complete frame for the
                    // CRC check and the trace.
                    ret.Data = new ReadOnlyCollection<byte>(readBuffer.Data);
                    ret.Status = 0;
                }
                else
                {
                    // A wrong start tag is traced with all three bytes, and status 0x11 is
                    // returned.
                    SetMessage(
                        new MessageHandler(
                            0,
                            MessageQualityTypes.DebugMessage,
                            string.Format(CultureInfo.InvariantCulture, "Framing error: {0:X2} {1:X2} {2:X2}", readBuffer.Data[0], readBuffer.Data[1], readBuffer.Data[2]),
                            99));
                }
            }
            else
            {
                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage,
                        string.Format(CultureInfo.InvariantCulture, "PROBLEM: {0}, {1}", readBuffer.Value, readBuffer.Data.Count),
                        99));
            }

            return ret;
        }

        /// <summary>
        /// Adds header and optionally checksum to a message
        /// </summary>
        /// <param name="msg">message</param>
        /// <param name="length">length of message</param>
        /// <param name="gateway">Address of subcomponent</param>
        /// <param name="newMsg">message extended with header and checksum</param>
        /// <param name="exLength">length of extended message</param>
        /// <param name="addCrc">True if checksum should be added, otherwise false</param>
        private static void ExtendMsg(byte[] msg, uint length, uint gateway, ref byte[] newMsg, ref uint exLength, bool addCrc)
        {
            // txLength becomes the header length field: payload plus the gateway byte plus the
            // CRC, excluding the three header bytes. exLength is the full frame length.
            uint txLength = length;
            // Only gateways 0, 2, 3, 4, 6 and 7 allocate a frame; every caller in this class
            // passes one of these from its component mapping. Each gateway case writes its own
            // gateway byte value at index 3.
            switch (gateway)
            {
                // Same length (without CRC)
                case 0:
                    // The CU frame has no gateway byte: header, payload and the optional CRC.
                    exLength = length + 3;
                    if (addCrc)
                    {
                        exLength += 2;
                        txLength += 2;
                    }

                    newMsg = new byte[exLength];
                    break;
                    
                    // Base unit
                case 2:
                    // For a subcomponent, the gateway byte is counted both in the length field and
                    // in the frame length.
                    txLength++;
                    exLength = length + 3 + 1;
                    if (addCrc)
                    {
                        exLength += 2;
                        txLength += 2;
                    }

                    newMsg = new byte[exLength];
                    newMsg[3] = 0x01;
                    break;
                    
                    // command addressed to 2nd CU of IP55 highoutput devices
                case 3:
                    txLength++;
                    exLength = length + 3 + 1;
                    if (addCrc)
                    {
                        exLength += 2;
                        txLength += 2;
                    }

                    newMsg = new byte[exLength];
                    newMsg[3] = 0x05;
                    break;
                    
                    // Modular Control Unit 1
                case 4:
                    txLength++;
                    exLength = length + 3 + 1;
                    if (addCrc)
                    {
                        exLength += 2;
                        txLength += 2;
                    }

                    newMsg = new byte[exLength];
                    newMsg[3] = 0x03;
                    break;
                    
                    // Serial EEPROM
                case 6:
                    txLength++;
                    exLength = length + 3 + 1;
                    if (addCrc)
                    {
                        exLength += 2;
                        txLength += 2;
                    }

                    newMsg = new byte[exLength];
                    newMsg[3] = 0x06;
                    break;
                    
                    // FPGA
                case 7:
                    txLength++;
                    // length + 4 equals the length + 3 + 1 used by the other gateway cases.
                    exLength = length + 4;
                    if (addCrc)
                    {
                        exLength += 2;
                        txLength += 2;
                    }

                    newMsg = new byte[exLength];
                    newMsg[3] = 0x07;
                    break;
            }

            // Header layout: start tag 0x5e, then txLength as a big-endian 16-bit value. Example:
            // a 257-byte payload to the CU without CRC gives 5E 01 01.
            newMsg[0] = 0x5e;
            newMsg[1] = (byte)(txLength >> 8);
            newMsg[2] = (byte)(txLength);
            // The payload starts after the gateway byte when there is one, leaving index 3 for it.
            uint offSet = C8400MsgHeaderSize;
            if (0 < gateway)
            {
                offSet = C8400MsgHeaderSizeGateway;
            }

            // CopyTo copies the whole msg array, not just length bytes. Every caller here passes
            // an array whose length equals the length argument.
            msg.CopyTo(newMsg, offSet);

            if (!addCrc)
            {
                return;
            }

            // The CRC covers every byte before the last two, header and gateway byte included, and
            // is stored in the order Crc16Ibm.ComputeChecksumBytes returns it.
            var crcVal = Crc16Ibm.ComputeChecksumBytes(newMsg, (ushort)(exLength - 2));
            newMsg[exLength - 2] = crcVal[0];
            newMsg[exLength - 1] = crcVal[1];
        }

        /// <summary>
        /// Erase the external flash.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="subDevice">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int EraseExternalFlash(IBootProtocolCommunicationAdapter ftHandle, Components8400 subDevice)
        {
            // Erases only the external flash, with EraseFlash's timeout handling and retries, and
            // returns its code.
            return this.EraseFlash(ftHandle, BootProtocol8400.CExternFlash, subDevice);
        }

        /// <summary>
        /// Method to program one controller in module
        /// </summary>
        /// <param name="ftHandle">Reference of the downlaod communication</param>
        /// <param name="flashType8400">The flash type according to member selection of device (1:internal; 2:external)</param>
        /// <param name="subDevice">Selected device index</param>
        /// <param name="fwBinBuffer">Contains the binary data.</param>
        /// <param name="sizeBuffer">Size of the buffer. </param>
        /// <param name="goFurther"> If error occured false. </param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int ProgSingleCtrl(
            IBootProtocolCommunicationAdapter ftHandle,
            int flashType8400,
            Components8400 subDevice,
            byte[] fwBinBuffer,
            uint sizeBuffer,
            ref bool goFurther)
        {
            // Erasing must succeed before any data is sent; a failed erase skips the download
            // entirely.
            var error = this.EraseFlash(ftHandle, flashType8400, subDevice);

            if (error == 0)
            {
                SetMessage(
                    new MessageHandler(
                        0,
                        MessageQualityTypes.DebugMessage,
                        string.Format(CultureInfo.InvariantCulture, "ProgSingleCtrl -EraseFlash: {0} - OK", subDevice),
                        99));

                // The same flash type selects the download command bytes, so erase and programming
                // target the same flash.
                error = this.Download8400Bin(ftHandle, fwBinBuffer, sizeBuffer, flashType8400, subDevice);

                if (error == 0)
                {
                    SetMessage(new MessageHandler("Download of firmware successful.", 35));
                }
                else
                {
                    // goFurther is only ever cleared, never set to true, so the caller's initial
                    // value stands when both steps succeed.
                    goFurther = false;
                    SetMessage(
                        new MessageHandler(error,
                        MessageQualityTypes.StatusMessage,
                        "Download of firmware failed.",
                        8));
                }
            }
            else
            {
                goFurther = false;
                 SetMessage(
                        new MessageHandler(
                            0,
                            MessageQualityTypes.DebugMessage,
                            string.Format(CultureInfo.InvariantCulture, "ProgSingleCtrl -EraseFlash: {0} - Not OK", subDevice),
                            99));
            }

            // Returns 0 only when both erase and download succeeded; otherwise the first failing
            // step's code.
            return error;
        }

        /// <summary>
        /// Command to erase the flash memory.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="flashType8400">The flash type according to member selection of device (1:internal; 2:external)</param>
        /// <param name="subDevice">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        private int EraseFlash(IBootProtocolCommunicationAdapter ftHandle, int flashType8400, Components8400 subDevice)
        {
            // -1 is returned for an unmapped component. A flash type other than the two constants
            // also returns -1, before any message or timeout change.
            var error = -1;
            var subdevice = 0u;
            switch (subDevice)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return error;
                case Components8400.C8400Cu:
                {
                    var txBuffer = new byte[1];

                    // The erase command is 0x31 for internal flash and 0x41 for external flash.
                    // error is preset to the matching erase error.
                    switch (flashType8400)
                    {
                        case CInternFlash:
                        {
                            txBuffer[0] = 0x31;
                            error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400ClearIntFlashMr8400Ok;
                            break;
                        }

                        case CExternFlash:
                        {
                            txBuffer[0] = 0x41;
                            error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400ClearExtFlashMr8400Ok;
                            break;
                        }
                        default:
                            return error;
                    }

                    SetMessage(new MessageHandler("Prepare erasing of the flash memory.", 36));

                    // Erasing can take far longer than a normal reply, so the read timeout becomes
                    // ClearFlashTimeout for this exchange.
                    var eraseTimeout = this.bootProtocol.ClearFlashTimeout;
                    ftHandle.SetReadWriteTimeouts(eraseTimeout, this.bootProtocol.WriteTimeout);

                    // Same retry rule as RestartInFlash: NACKs and failed reads are counted, and
                    // the loop runs while the count is at most 3, so there are at most four sends.
                    var nackCount = 0;

                    do
                    {
                        // Send
                        uint retSync = this.SyncWrite(ftHandle, txBuffer, 1, subdevice);

                        if (1 == retSync)
                        {
                            var rxBuffer = new byte[1];
                            var retSync1 = this.SyncRead(ftHandle, rxBuffer, 1, subdevice, this.crc);
                            if (1 == retSync1)
                            {
                                // 0xa0 means the erase finished; the loop ends with 0.
                                if (rxBuffer[0] == 0xa0)
                                {
                                    error = 0;
                                    break;
                                }
                                
                                if (rxBuffer[0] == 0xa1)
                                {
                                    nackCount++;
                                    if (nackCount > 3)
                                    {
                                        // After the fourth NACK, the internal-flash erase error is
                                        // reported, even for external flash.
                                        error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400ClearIntFlashMr8400Ok;
                                        SetMessage(new MessageHandler(error, MessageQualityTypes.StatusMessage, "Error when deleting the flash memory.", 6));
                                    }
                                    else
                                    {
                                        // continue in a do-while jumps to the condition check, so
                                        // the same erase command is sent again.
                                        continue;
                                    }
                                }
                                else
                                {
                                    // An unexpected reply byte stops retrying at once with the
                                    // erase error.
                                    error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400ClearIntFlashMr8400Ok;
                                    SetMessage(new MessageHandler(error, MessageQualityTypes.StatusMessage, "Error when deleting the flash memory.", 6));
                                    break;
                                }
                            }
                            else
                            {
                                // A failed read counts toward the retry limit like a NACK.
                                error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400ClearIntFlashMr8400Ok;
                                nackCount++;
                            }
                        }
                        else
                        {
                            // A failed write returns at once without retrying.
                            error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400ClearIntFlashMr8400Ok;
                            return error;
                        }
                    }
                    while (nackCount <= 3);

                    // The default read timeout is restored after the retry loop, on success and on
                    // failure.
                    ftHandle.SetReadWriteTimeouts(this.bootProtocol.ReadTimeout, this.bootProtocol.WriteTimeout);

                    return error;
                }
            }
        }

        /// <summary>
        /// Downloads the 8400 bin.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="fwBuffer">Firmware buffer</param>
        /// <param name="fwSize">firmware size</param>
        /// <param name="flashType8400">Type of the flash.</param>
        /// <param name="subDevice">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        private int Download8400Bin(
            IBootProtocolCommunicationAdapter ftHandle,
            byte[] fwBuffer,
            uint fwSize,
            int flashType8400,
            Components8400 subDevice)
        {
            // The preset download error is returned for an unmapped component or an unknown flash
            // type.
            var error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;
            // The block size comes from BytesPerBlock. MCI1 and FPGA replace it with their own
            // setting only when that setting is nonzero.
            var bytesPerBlock = this.bootProtocol.BytesPerBlock;
            var subdevice = 0u;
            switch (subDevice)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    uint bytesPerBlockMci1 = this.bootProtocol.BytesPerBlockMci1;
                    if (bytesPerBlockMci1 != 0)
                    {
                        bytesPerBlock = bytesPerBlockMci1;
                    }

                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    uint bytesPerBlockFpga = this.bootProtocol.BytesPerBlockFpga;
                    if (bytesPerBlockFpga != 0)
                    {
                        bytesPerBlock = bytesPerBlockFpga;
                    }

                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return error;
                case Components8400.C8400Cu:
                {
                    // All three command bytes start as 0xff and are replaced by the flash-type
                    // switch: a prepare command, a data command and an end command.
                    var txBuffer = new byte[1];
                    txBuffer[0] = 0xff;

                    var txBuffer1 = new byte[1];
                    txBuffer1[0] = 0xff;

                    var txBuffer2 = new byte[1];
                    txBuffer2[0] = 0xff;

                    // Internal flash uses 0x36, 0x35 and 0x37, external flash 0x46, 0x45 and 0x47,
                    // in the order prepare, data, end.
                    switch (flashType8400)
                    {
                        case CInternFlash:
                        {
                            txBuffer[0] = 0x36;
                            txBuffer1[0] = 0x35;
                            txBuffer2[0] = 0x37;
                            break;
                        }

                        case CExternFlash:
                        {
                            txBuffer[0] = 0x46;
                            txBuffer1[0] = 0x45;
                            txBuffer2[0] = 0x47;
                            break;
                        }

                        default:
                            return error;
                    }

                    // Prepare flash for write command
                    var nackCount = 0;
                    uint txLength = 1;

                    // Prepare handshake: the prepare command is sent with the same four-attempt
                    // NACK rule as the other commands. Only a 0xa0 reply sets error to 0 and
                    // allows the data phase.
                    do
                    {
                        // Send
                        uint retSync = this.SyncWrite(ftHandle, txBuffer, txLength, subdevice);

                        if (txLength == retSync)
                        {
                            var rxBuffer = new byte[1];
                            var retSync1 = this.SyncRead(ftHandle, rxBuffer, 1, subdevice, this.crc);
                            if (1 == retSync1)
                            {
                                if (rxBuffer[0] == 0xa0)
                                {
                                    SetMessage(new MessageHandler("Programming of flash memory initiated.", 37));
                                    error = 0;
                                    break;
                                }

                                if (rxBuffer[0] == 0xa1)
                                {
                                    nackCount++;
                                    if (nackCount > 3)
                                    {
                                        error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400NackInsteadOfValidResponseMr8400Ok;
                                        SetMessage(new MessageHandler(error, MessageQualityTypes.StatusMessage, "NACK instead of valid response", 7));
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    // An unknown reply byte ends the handshake with the
                                    // communication check error, and the data phase is skipped.
                                    error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                                    SetMessage(new MessageHandler(error, MessageQualityTypes.StatusMessage, "Unkonwn data received", 7));
                                    break;
                                }
                            }
                            else
                            {
                                // A failed read keeps the download error and counts toward the
                                // retry limit.
                                error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;
                                
                                nackCount++;
                            }
                        }
                        else
                        {
                            error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;
                            return error;
                        }
                    }
                    while (nackCount <= 3);

                    //// Start write session
                    if (error == 0)
                    {
                        // Data phase: the firmware is sent block by block with the data command.
                        // The first failing block stops the loop, and its error is returned.
                        SetMessage(new MessageHandler("Start download of firmware file.", 38));

                        // progress is the offset of the next block. Example: fwSize 1000 with
                        // 256-byte blocks sends 256, 256, 256 and 232 bytes, with progress at 256,
                        // 512, 768 and 1000.
                        uint progress = 0;
                        while (progress < fwSize)
                        {
                            // The last block is shortened to the remaining bytes, so no data past
                            // fwSize is read from fwBuffer.
                            if (fwSize - progress < bytesPerBlock)
                            {
                                bytesPerBlock = fwSize - progress;
                            }

                            error = this.ProgramFlash(ftHandle, txBuffer1[0], fwBuffer, progress, bytesPerBlock, subdevice);
                            if (error != 0)
                            {
                                break;
                            }

                            progress += bytesPerBlock;

                            // Each acknowledged block raises ProgressChangedEx with the total
                            // number of bytes sent so far for this component.
                            DownloadProgressEx = progress; // Progress raised
                        }
                    }

                    // End write session
                    if (error == 0)
                    {
                        // End phase: error is preset again, so only a 0xa0 reply to the end
                        // command makes the download succeed.
                        error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;

                        // Finishing the write uses FlashWriteEndTimeout as the read timeout,
                        // restored to the default after the handshake.
                        ftHandle.SetReadWriteTimeouts(this.bootProtocol.FlashWriteEndTimeout, this.bootProtocol.WriteTimeout);
                        txLength = 1;

                        nackCount = 0;
                        do
                        {
                            // Send
                            uint retSync = this.SyncWrite(ftHandle, txBuffer2, txLength, subdevice);

                            if (txLength == retSync)
                            {
                                var rxBuffer = new byte[1];
                                var retSync1 = this.SyncRead(ftHandle, rxBuffer, 1, subdevice, this.crc);

                                if (1 == retSync1)
                                {
                                    if (rxBuffer[0] == 0xa0)
                                    {
                                        SetMessage(new MessageHandler("Programming of flash memory complete.", 39));
                                        error = 0;
                                        break;
                                    }
                                    else
                                    {
                                        if (rxBuffer[0] == 0xa1)
                                        {
                                            nackCount++;
                                            if (nackCount > 3)
                                            {
                                                error =
                                                    -(int)LoaderErrorTypeT.Cimr8400Bu3C8400NackInsteadOfValidResponseMr8400Ok;
                                                SetMessage(
                                                    new MessageHandler(error, MessageQualityTypes.StatusMessage, "NACK instead of valid response", 8));
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                                            SetMessage(
                                                new MessageHandler(error, MessageQualityTypes.StatusMessage, "Unkonwn data received", 8));
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;
                                    
                                    nackCount++;
                                }
                            }
                            else
                            {
                                error = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;
                                return error;
                            }
                        }
                        while (nackCount <= 3);

                        // The default timeouts are restored once the end handshake loop finishes.
                        ftHandle.SetReadWriteTimeouts(this.bootProtocol.ReadTimeout, this.bootProtocol.WriteTimeout);
                    }

                    // 0 only when prepare, every data block and the end handshake all succeeded.
                    return error;
                }
            }
        }

        /// <summary>
        /// Program the flash with send data buffer.
        /// </summary>
        /// <param name="ftHandle">Reference of the communication adatper</param>
        /// <param name="cmd">command to transfer data to module</param>
        /// <param name="buffer">firmware buffer</param>
        /// <param name="offset">buffer offset for sending</param>
        /// <param name="noBytesBuffer">number of bytes from buffer</param>
        /// <param name="gateway">Address of subcomponent</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        private int ProgramFlash(
            IBootProtocolCommunicationAdapter ftHandle,
            byte cmd,
            byte[] buffer,
            uint offset,
            uint noBytesBuffer,
            uint gateway)
        {
            // Sends one block: the data command byte followed by noBytesBuffer firmware bytes,
            // taken from offset.
            var ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadDataCommandMr8400Ok;
            
            // Example: a 256-byte block becomes a 257-byte payload. Sent to the CU without CRC,
            // the frame has length field 257 (01 01) and is 260 bytes long.
            var txLen = 1 + noBytesBuffer;
            var txBuffer = new byte[txLen];
            txBuffer[0] = cmd;

            Buffer.BlockCopy(buffer, (int)offset, txBuffer, 1, (int)noBytesBuffer);

            var nackCount = 0;

            // A block is resent on NACK at most four times in total. Any other failure ends the
            // attempt at once.
            do
            {
                // Send
                uint retSync = this.SyncWrite(ftHandle, txBuffer, txLen, gateway);

                if (txLen == retSync)
                {
                    var rxBuffer = new byte[1];
                    var retSync1 = this.SyncRead(ftHandle, rxBuffer, 1, gateway, this.crc);

                    if (1 == retSync1)
                    {
                        if (rxBuffer[0] == 0xa0)
                        {
                            // 0xa0 acknowledges the block, and Download8400Bin advances the
                            // progress.
                            ret = 0;
                            break;
                        }
                        
                        if (rxBuffer[0] == 0xa1)
                        {
                            nackCount++;
                            if (nackCount > 3)
                            {
                                ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadDataCommandMr8400Ok;
                                SetMessage(
                                    new MessageHandler(ret,
                                        MessageQualityTypes.StatusMessage,
                                        "NACK instead of valid response",
                                        8));
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // An unexpected reply byte gives the data command error without
                            // retrying.
                            ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadDataCommandMr8400Ok;

                            break;
                        }
                    }
                    else
                    {
                        // A failed or short read returns the literal code -76, with no retry.
                        ret = -76;
                        
                        break;
                    }
                }
                else
                {
                    // An incomplete write ends with the download error, with no retry.
                    ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400DownloadFirmwareMr8400Ok;
                    
                    break;
                }
            }
            while (nackCount <= 3);

            return ret;
        }

        /// <summary>
        /// Checks the loaded fw.
        /// </summary>
        /// <param name="ftHandle">Reference of the ftdi communication adatper</param>
        /// <param name="errorCode">Error code reported by the device</param>
        /// <param name="subDevice">Subcomponent addressed</param>
        /// <returns>
        /// Success of the connect according the description of <see cref="OSLoader"/>
        /// </returns>
        public int CheckLoadedFw(IBootProtocolCommunicationAdapter ftHandle, out byte errorCode, Components8400 subDevice)
        {
            // -1 is returned for an unmapped component; errorCode is 0 on every failure path.
            var ret = -1;
            errorCode = 0;
            var subdevice = 0u;
            switch (subDevice)
            {
                case Components8400.C8400Bu:
                    subdevice = 2;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Cu2:
                    subdevice = 3;
                    goto case Components8400.C8400Cu;
                case Components8400.C8400Mci1:
                    subdevice = 4;
                    goto case Components8400.C8400Cu;
                case Components8400.CEeprom:
                    subdevice = 6;
                    goto case Components8400.C8400Cu;
                case Components8400.CFpga:
                    subdevice = 7;
                    goto case Components8400.C8400Cu;
                default:
                    return ret;
                case Components8400.C8400Cu:
                {
                    var buffer = new byte[1];
                    // Command 0x19 asks the device for its firmware check result.
                    buffer[0] = 0x19;

                    var nackCount = 0;
                    do
                    {
                        // Send
                        uint txLength = 1;
                        uint txLen = this.SyncWrite(ftHandle, buffer, txLength, subdevice);

                        if (1 == txLen)
                        {
                            var rxBuffer = new byte[2];

                            // Receive
                            var retsync = this.SyncRead(ftHandle, rxBuffer, 2, subdevice, this.crc);

                            // A one-byte reply is accepted here so a lone NACK or an unexpected
                            // byte can be recognized. The success case below needs two bytes.
                            if (1 <= retsync)
                            {
                                if (rxBuffer[0] == 0xb2)
                                {
                                    // A 0xb2 tag with exactly two payload bytes gives success, and
                                    // the second byte is returned as errorCode. A 0xb2 reply of
                                    // one byte fails without retrying.
                                    if (retsync == 2)
                                    {
                                        errorCode = rxBuffer[1];
                                        ret = 0;
                                        break;
                                    }

                                    ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                                    break;
                                }
                                
                                // A NACK resends the query, at most four sends in total.
                                if (rxBuffer[0] == 0xa1)
                                {
                                    nackCount++;
                                    if (nackCount > 3)
                                    {
                                        ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400NackInsteadOfValidResponseMr8400Ok;
                                        SetMessage(
                                            new MessageHandler(ret,
                                                MessageQualityTypes.StatusMessage,
                                                "NACK instead of valid response",
                                                10));
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                                    SetMessage(
                                        new MessageHandler(ret,
                                            MessageQualityTypes.StatusMessage,
                                            "Unkonwn data received",
                                            10));

                                    break;
                                }
                            }
                            else
                            {
                                // A failed read, or a CRC failure reported as 0, returns at once;
                                // unlike the other retry loops, this one does not retry a failed
                                // read.
                                ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComCheckCuMr8400Ok;
                                return ret;
                            }
                        }
                        else
                        {
                            ret = -(int)LoaderErrorTypeT.Cimr8400Bu3C8400StatusComSendMr8400Ok;
                            return ret;
                        }
                    }
                    while (nackCount <= 3);

                    return ret;
                }
            }
        }

        #region methods

        /// <summary>
        /// Overall calucation routine which takes component state list and calulates the bytes
        /// which it will do while going through the .lfw .
        /// </summary>
        /// <param name="states">Component state list --wich gives the info about the component.</param>
        /// <param name="arrayOfBin">Array of two firmware file - one for each Flash</param>
        /// <returns>Calculated total bytes from the list of state.</returns>
        public static uint GetTotalFileSize(IEnumerable<DownloadStates> states, IEnumerable<ILfwFileSingle> arrayOfBin)
        {
            // The result is the total number of bytes the given download states will transfer, for
            // example to scale a progress bar against DownloadProgressEx.
            uint calculatedBytes = 0;

            foreach (var ds8400 in states)
            {
                // When arrayOfBin is not already an IList, it is converted to a list anew on every
                // pass.
                IList<ILfwFileSingle> binFile = arrayOfBin as IList<ILfwFileSingle> ?? arrayOfBin.ToList();
                // Each programming state adds the size MultipleControllerHelper.GetValidFileSize
                // returns for a fixed second argument: 1, 2, 4, 8, 16, 64 or 128. Check, restart
                // and exit states add nothing. Example: states CProgIntCu, CCheckFwCu, CProgExtCu
                // sum the sizes for arguments 1 and 2.
                switch (ds8400)
                {
                    case DownloadStates.CProgIntCu:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 1);
                            break;
                        }

                    case DownloadStates.CProgExtCu:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 2);
                            break;
                        }

                    case DownloadStates.CProgIntBu:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 4);
                            break;
                        }

                    case DownloadStates.CProgIntCu2:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 8);
                            break;
                        }

                    case DownloadStates.CProgIntMci1:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 16);
                            break;
                        }

                    case DownloadStates.CProgEeprom:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 64);
                            break;
                        }

                    case DownloadStates.CProgFpga:
                        {
                            calculatedBytes += MultipleControllerHelper.GetValidFileSize(binFile, 128);
                            break;
                        }
                }
            }

            // An empty state sequence returns 0.
            return calculatedBytes;
        }

        #endregion


        #endregion
        
        /// <summary>
        /// Progress of subdevice download in bytes
        /// </summary>
        private uint downloadProgressEx;
    }

    #endregion
}
