namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    using Communication;

    using Lanrovel.Engineering.Communication.Contracts.Model;
    using Lanrovel.Engineering.Firmware.Contracts.Model;
    using Lanrovel.Engineering.Firmware.Contracts.Strategies;

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// Global Drive loader.
    /// </summary>
    [System.CLSCompliant(false)]
    public class FirmwareDownloadGlobalDrive : IFirmwareDownload, IDisposable, IFirmwareDownloadConnectGlobalDrive
    {
        /// <summary>
        /// Thread to handle messages.
        /// </summary>
        private readonly Thread messageThread;

        /// <summary>
        /// Ending field
        /// </summary>
        private bool stopWorker;

        /// <summary>
        /// Message queue to handle the messages.
        /// </summary>
        private readonly Queue<IMessageHandler> messageQueue = new Queue<IMessageHandler>(128);

        /// <summary>
        /// Interface to the ComPort.
        /// </summary>
        private ComPort theComPort;

        /// <summary>
        /// Specific download object.
        /// </summary>
        private IFirmwareGlobalDrive fwClass;

        /// <summary>
        /// Baudrate during download.
        /// </summary>
        private int baudTransfer;

        /// <summary>
        /// Module number of the target device.
        /// </summary>
        private string downloadModuleNo;

        /// <summary>
        /// Cpu Id of the detected device.
        /// </summary>
        private byte cpuId;

        /// <summary>
        /// download progress field.
        /// </summary>
        private uint downloadProgress;

        /// <summary>
        /// Field to store the last message
        /// </summary>
        private IMessageHandler message;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareDownloadGlobalDrive"/> class.
        /// </summary> 
        public FirmwareDownloadGlobalDrive()
        {
            //start message thread
            this.messageThread = new Thread(this.MessageHandling)
            {
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
            // The message thread is a foreground thread started in the constructor. It keeps the
            // process alive until Disconnect or Dispose stops it.
            this.messageThread.Start();
        }

        /// <summary>
        /// Gets or sets the communication port.
        /// </summary>
        /// <value>ComPort object.</value>
        public ComPort TheComPort
        {
            get
            {
                if (this.theComPort == null)
                {
                    return null;
                }

                return this.theComPort;
            }

            set
            {
                this.theComPort = value;
            }
        }

        /// <summary>
        /// Main connect function with serial number as param for read controller id.
        /// </summary>
        /// <param name="serialNumber">USB serial number, empty string if not supported</param>
        /// <param name="baudRateBootsTrap">Baudrate for BootsTrap.</param>
        /// <param name="baudRateTransfer">Baudrate for download transfer.</param>
        /// <param name="downloadModuleNumber">device module number</param>
        /// <param name="setBootstrapByDtr">Whether to use DTR signal to boot up or not</param>
        /// <returns>True if ok.</returns>
        public bool Connect(string serialNumber, int baudRateBootsTrap, int baudRateTransfer, string downloadModuleNumber, bool setBootstrapByDtr)
        {
            var result = false;
            this.baudTransfer = baudRateTransfer;
            this.downloadModuleNo = downloadModuleNumber;
            this.TheComPort = new ComPort();

            if (this.TheComPort.Open(serialNumber, baudRateBootsTrap))
            {
                result = true;

                // A port that fails to open returns false without an error message, and without
                // calling Disconnect.
                if (!this.ConnectAndReadControllerId(this.TheComPort, setBootstrapByDtr))
                {
                    if (setBootstrapByDtr)
                    {
                        // The error message is only queued in DTR mode, although the port is
                        // closed in both modes.
                        this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error connectiong to device", 3));
                    }

                    this.Disconnect();
                    return false;
                }
            }

            return result;
        }

        /// <summary>
        /// This firmware download uses boot loader communication
        /// </summary>
        public bool UsesBootLoaderCommunication
        {
            get { return true; }
        }

        /// <summary>
        /// Progress event settings change
        /// </summary>
        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        /// <summary>
        /// Progress event.
        /// </summary>
        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        /// <summary>
        /// New Message event.
        /// </summary>
        public event NewMessageEventHandler NewMsg;

        /// <summary>
        /// Gets or sets the download progress.
        /// </summary>
        /// <value>Progress in bytes.</value>
        public uint DownloadProgress
        {
            get 
            { 
                return this.downloadProgress; 
            }

            set
            {
                this.downloadProgress = value;

                if (this.ProgressChanged != null)
                {
                    // The same value is passed as both arguments.
                    this.ProgressChanged(this.downloadProgress, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the Message.
        /// </summary>
        /// <value>The Message.</value>
        public IMessageHandler Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
                if (this.message != null)
                {
                    try
                    {
                        // A NullReferenceException is caught here when no receiver is registered.
                        // The same catch also hides such an exception thrown inside a receiver.
                        this.NewMsg(this.message);
                    }
                    catch (NullReferenceException)
                    {
                        // no receiver registered
                    }
                }
            }
        }

        /// <summary>
        /// Controller-class to download a firmware to a Global Drive.
        /// </summary>
        /// <param name="firmware">Firmware-object containing file name and device type.</param>
        /// <param name="timeouts">Timeout dictionary of Lanrovel.Engineering.Firmware.Model.Enumerations.TimeoutTypes and time in milli seconds</param>
        /// <param name="credentials">Credentials to serial port (not needed by all strategies)</param>
        /// <returns>True if ok.</returns>
        public bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null)
        {
            // Only firmware that implements IFirmwareGlobalDrive can be used. Any other type fails
            // with -10.
            this.fwClass = firmware as IFirmwareGlobalDrive;
            if (this.fwClass == null)
            {
                this.LastError = -10;
                this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error open firmware file", 7));
                this.Disconnect();
                return false;
            }

            if (!this.CheckControllerId(this.cpuId))
            {
                this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error evaluating controller id", 7));
                this.Disconnect();
                return false;
            }
    
            if (!this.SendPreloader(this.TheComPort, this.fwClass.PreLoaderTimeout))
            {
                this.LastError = -14;
                this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error sending pre loader", 7));
                this.Disconnect();
                return false;
            }

            if (!this.SendExloader(this.TheComPort, this.fwClass.ExLoaderTimeout))
            {
                this.LastError = -15;
                this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error sending ex loader", 7));
                this.Disconnect();
                return false;
            }

            // Zykluskarte soll gecheckt werden?
            if (this.fwClass.CheckCtrlCardVersion > 0)
            {
                // CheckCtrlCard reports its own error message. Only the error code is kept here.
                this.LastError = this.CheckCtrlCard(this.TheComPort, this.fwClass.CheckCtrlCardTimeout, this.fwClass.SupportedCtrlCardVersion);
                if (this.LastError != 0)
                {
                    this.Disconnect();
                    return false;
                }
            }

            // Flashtyp checken
            if (!this.fwClass.CpuType.Contains("165"))
            {
                this.LastError = this.CheckFlash(this.fwClass.CheckFlashTimeout, this.fwClass.ManufacturerId.ToArray(), this.fwClass.Check1ByteOfManufacturerId, this.fwClass.DeviceId.ToArray(), this.fwClass.Check1ByteOfDeviceId); 
                if (this.LastError != 0)
                {
                    this.Disconnect();
                    return false;
                }
            }

            // clear flash
            this.LastError = this.ClearFlash(this.TheComPort, this.fwClass.ClearFlashTimeout);
            if (this.LastError != 0)
            {
                this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error clear flash", 7));
                this.Disconnect();
                return false;
            }

            // Zusätzliche Wartezeit
            Thread.Sleep(1000);

            // Binärdaten ab offset.bin bis offset.bin + binSize 
            this.LastError = this.SendFirmware(this.TheComPort, this.fwClass.FullFileName, this.fwClass.SizeBin, this.baudTransfer);
            if (this.LastError != 0)
            {
                this.SetMessage(new MessageHandler(this.LastError, MessageQualityTypes.Error, "Error during download", 8));
                this.Disconnect();
                return false;
            }

            // Every exit from Download disconnects, and that also stops the message thread. The
            // instance therefore cannot send messages for a second download.
            this.Disconnect();

            return true;
        }

        /// <summary>
        /// Gets or sets the LastError.
        /// </summary>
        /// <value>The number of just determined Last Error.</value>
        public int LastError { get; set; }

        /// <summary>
        /// Closes the communication line.
        /// </summary>
        /// <returns>True if ok.</returns>
        public bool Disconnect()
        {
            // Disconnect asks the message thread to drain and waits up to 1 second. Messages still
            // queued after that may be lost.
            if ((this.messageThread != null) && this.messageThread.IsAlive)
            {
                this.stopWorker = true;
                this.messageThread.Join(1000);
            }

            bool boReturn = true;
            if (this.TheComPort != null)
            {
                boReturn = this.TheComPort.Close();
                this.TheComPort = null;
            }

            return boReturn;
        }

        /// <summary>
        /// Open port and read the controller id.
        /// </summary>
        /// <param name="cpIn">Com port object.</param>
        /// <param name="setBootstrapByDtr">Whether to use DTR signal to boot up or not</param>
        /// <returns>True if ok.</returns>
        private bool ConnectAndReadControllerId(ComPort cpIn, bool setBootstrapByDtr)
        {
            // global variables
            this.cpuId = 0;

            var loop = 0;
            IComPortResultHandler result = null;
            var cpuIdRead = false;

            // Port im Standardbaudrate öffnen (wurde bereits im ersten Schritt gemacht)
            // bis CPU ID gelesen werden kann
            while (loop < 5)
            {
                // at first wait a moment to finish all other activities
                Thread.Sleep(10);

                if (setBootstrapByDtr)
                {
                    if (!cpIn.ToggleDtrSignal(400, 800))
                    {
                        this.LastError = -1;
                        return false;
                    }
                }
                else
                {
                    loop = 4; // only try it once as there is no host controlled boot rom to execute with DTR
                }

                // Stale bytes are cleared first, so that the byte read next is the reply to the
                // query byte 0.
                cpIn.ClearReceiveQueue();

                // CPU ID
                if (cpIn.SendByte(0))
                {
                    result = cpIn.ReadByte(2000);
                    if (result.Result && (result.Value != 0) && (101 != result.Value))
                    {
                        cpuIdRead = true;
                        break;
                    }
                }

                ++loop;
            }

            // CPU ID
            if (cpuIdRead)
            {
                this.cpuId = result.Value;
                return true;
            }

            this.LastError = -1;
            return false;
        }

        /// <summary>
        /// Checks the controller id.
        /// </summary>
        /// <param name="cpuIdFromConnect">The control id from connection phase.</param>
        /// <returns>True if ok.</returns>
        private bool CheckControllerId(byte cpuIdFromConnect)
        {
            if (cpuIdFromConnect == this.fwClass.CpuId)
            {
                this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Controller Id: {0:X2}", this.fwClass.CpuId), 2, string.Format(CultureInfo.InvariantCulture, "{0:X2}", this.fwClass.CpuId)));
                return true;
            }

            this.SetMessage(new MessageHandler(-10, MessageQualityTypes.Error, string.Format(CultureInfo.InvariantCulture, "Controller Id does not match: HW: {0:X2} - FW: {1:X2}", cpuIdFromConnect, this.fwClass.CpuId), 7));
            this.LastError = -10;
            return false;
        }

        /// <summary>
        /// Sends the pre loader to the device.
        /// </summary>
        /// <param name="cpIn">Com port object.</param>
        /// <param name="timeout">Timeout im millisec.</param>
        /// <returns>True if ok.</returns>
        private bool SendPreloader(ComPort cpIn, int timeout)
        {
            this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Send Preloader: {0}", this.fwClass.PreLoader), 3, this.fwClass.PreLoader));
            var result = this.SendFile(cpIn, this.fwClass.PreLoader, timeout);

            if (result)
            {
                // This pause after the pre loader is acknowledged gives it time to start before
                // the ex loader is sent.
                Thread.Sleep(1000);
            }

            return result;
        }

        /// <summary>
        /// Sends the ex loader to the device.
        /// </summary>
        /// <param name="cpIn">Com port object.</param>
        /// <param name="timeout">Timeout im milliSec.</param>
        /// <returns>True if ok.</returns>
        private bool SendExloader(ComPort cpIn, int timeout)
        {
            this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Send Exloader: {0}", this.fwClass.ExLoader), 4, this.fwClass.ExLoader));
            var result = this.SendFile(cpIn, this.fwClass.ExLoader, timeout);

            if (result)
            {
                // This pause after the ex loader is needed before the next step starts reading the
                // device's replies.
                Thread.Sleep(5000);
            }

            return result;
        }

        /// <summary>
        /// Opens a file, reads to buffer and sends this buffer.
        /// </summary>
        /// <param name="cpIn">Com port object.</param>
        /// <param name="fileName">Complete filename.</param>
        /// <param name="timeout">Timeout in millisec.</param>
        /// <returns>True if ok.</returns>
        private bool SendFile(ComPort cpIn, string fileName, int timeout)
        {
            FileStream fileStreamSource;
            byte[] buffer;

            // open file
            try
            {
                fileStreamSource = System.IO.File.OpenRead(fileName);
                buffer = new byte[fileStreamSource.Length];
            }
            catch (ArgumentNullException)
            {
                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            try
            {
                fileStreamSource.Read(buffer, 0, (int)fileStreamSource.Length);
            }
            catch (IOException)
            {
                fileStreamSource.Close();
                return false;
            }

            fileStreamSource.Close();

            cpIn.ClearReceiveQueue();

            // send file
            if (cpIn.SendData(buffer, 0, (uint)buffer.Length) != buffer.Length)
            {
                return false;
            }

            var result = cpIn.ReadByte(timeout);

            // Each loader stage counts as accepted only when the single reply byte equals
            // FlashAcknowledge.
            if (result.Result && (result.Value == this.fwClass.FlashAcknowledge))
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// HC 171 loader will respond at first directly after sending ex loader,
        /// 2nd time with the flash id
        /// </summary>
        /// <param name="cpIn">theComPort to use.</param>
        /// <param name="timeout">Timeout in millisec.</param>
        /// <returns>0 when 2 times an ACK is sent by the 171.</returns>
        private int ClearFlash(ComPort cpIn, int timeout)
        {
            // The first byte is only waited for, not checked. The second byte must equal
            // FlashIdBlock before the erase counts as confirmed.
            var result = cpIn.ReadByte(timeout);

            if (!result.Result)
            {
                return -17;
            }

            result = cpIn.ReadByte(timeout);
            if (!result.Result)
            {
                return -18;
            }

            if (this.fwClass.FlashIdBlock != result.Value)
            {
                return -19;
            }

            return 0;
        }

        /// <summary>
        /// Sends block data to the device.
        /// </summary>
        /// <param name="cpIn">Com port.</param>
        /// <param name="fileName">Full path of a firmware.</param>
        /// <param name="sizeBin">Size of the file.</param>
        /// <param name="baudrate">Baudrate for binary transfer.</param>
        /// <returns>0 if ok.</returns>
        private int SendFirmware(ComPort cpIn, string fileName, uint sizeBin, int baudrate)
        {
            FileStream fileStreamSource;

            // open file
            try
            {
                fileStreamSource = System.IO.File.OpenRead(fileName);
            }
            catch (ArgumentNullException)
            {
                return -10;
            }
            catch (FileNotFoundException)
            {
                return -10;
            }

            // The block count is rounded up. Example: sizeBin 0x9000 with FlashBlockSize 0x4000
            // gives 2 full blocks plus 0x1000 rest bytes, so 3 blocks. The byte count must fit in
            // a ushort, 65535 blocks at most.
            var restByte = (int)(sizeBin % this.fwClass.FlashBlockSize);
            ushort numBlocks = (ushort)(sizeBin / this.fwClass.FlashBlockSize);
            if (restByte != 0)
            {
                numBlocks++;
            }

            // The block count goes to the device as two bytes at the old baud rate, low byte then
            // high byte, before the baud change.
            var blockCountByte = (byte)numBlocks;

            // send number of blocks low
            if (!cpIn.SendByte(blockCountByte))
            {
                return -22;
            }

            Thread.Sleep(20);

            // send number of blocks high
            blockCountByte = (byte)(numBlocks >> 8);

            if (!cpIn.SendByte(blockCountByte))
            {
                return -23;
            }
            
            // change baudrate
            var error = this.ChangeBaudrate(baudrate);
            if (error != 0)
            {
                return error;
            }

            // file can contain 0x4000er Sektoren, because generator fills firmware size
            // with the calculated number of sectors, where no data are placed (filled with hex ff)

            // now read the remaining data of the file
            // the file is as big as it is (sector alligned)
            var buffer = new byte[numBlocks * this.fwClass.FlashBlockSize];   //// allows us to write max FlashBlockSize byte in one shot

            // now fill this buffer with our data
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0xfe;
            }

            int bytesRead;

            // if firmware is 0xA000 or less, we need to set the start of the read
            fileStreamSource.Seek(fileStreamSource.Length - sizeBin, SeekOrigin.Begin);

            try
            {
                bytesRead = fileStreamSource.Read(buffer, 0, (int)sizeBin);
            }
            catch (IOException)
            {
                fileStreamSource.Close();
                return -10;
            }

            // A short read is rejected here, before any data goes to the device.
            if (sizeBin != (uint)bytesRead)
            {
                return -25;
            }
            
            fileStreamSource.Close();

            // Device with flash and eep can use EEP for download info too
            // it is used in 17x for identifing subsequently the module number and the file name
            if (this.fwClass.DownloadInfoOffset > 0)
            {
                // check for at least one byte from firmware
                if (sizeBin <= (this.fwClass.DownloadInfoOffset + 42))
                {
                    return -25;
                }

                // This keeps only the last part of the path, so the file name written into the
                // image has no directory part.
                var filenameParts = fileName.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                if (filenameParts.Length == 0)
                {
                    return -44;
                }

                if (!this.InsertDownloadInfo(buffer, this.fwClass.DownloadInfoOffset, this.downloadModuleNo, filenameParts[filenameParts.Length - 1]))
                {
                    return -44;
                }
            }

            // Send firmware als __firmware_ctrl
            error = this.CrcDownload(buffer, numBlocks, 5, 1000);
            if (error < 0)
            {
                return error;
            }

            return 0;
        }

        /// <summary>
        /// Inserts a string on a destination offset.
        /// </summary>
        /// <param name="bufferIn">Pointer to destination.</param>
        /// <param name="offset">Offset on buffer.</param>
        /// <param name="downloadLModulNumber">Modul number string.</param>
        /// <param name="fileName">File Name string.</param>
        /// <returns>Always true.</returns>
        private bool InsertDownloadInfo(byte[] bufferIn, uint offset, string downloadLModulNumber, string fileName)
        {
            // download date
            var currentDate = DateTime.Now;
            // The date is formatted with the invariant culture, so the month name is always
            // English, for example "Mar 05 2024" padded to 14 characters. Only the first 14 ANSI
            // bytes are copied, and no terminator is written.
            var strDownloadDate = currentDate.ToString("MMM dd yyyy", CultureInfo.InvariantCulture).PadRight(14);
            var ptrDate = Marshal.StringToCoTaskMemAnsi(strDownloadDate);
            Marshal.Copy(ptrDate, bufferIn, (int)offset, 14);
            Marshal.FreeCoTaskMem(ptrDate);
            
            this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Download Info1: {0}", strDownloadDate), 5, strDownloadDate));

            // download modul number, padded to 14 chars
            var modulNum = downloadLModulNumber;
            // The module number is cut or padded so that exactly 14 bytes land at offset + 14.
            modulNum = modulNum.Length > 14 ? this.downloadModuleNo.Substring(0, 14) : modulNum.PadRight(14);

            offset += 14;
            var ptrModul = Marshal.StringToCoTaskMemAnsi(modulNum);
            Marshal.Copy(ptrModul, bufferIn, (int)offset, 14);
            Marshal.FreeCoTaskMem(ptrModul);
            this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Download Info2: {0}", modulNum), 6, modulNum));

            // first split by underscore
            var fileNameParts = fileName.Split(new char[] { '_' });

            // if there is more the the name, we continue
            if (fileNameParts.Length > 0)
            {
                // get the filename only
                var fileNameOnly = fileNameParts[0].PadRight(14);
                offset += 14;
                var ptrTmp = Marshal.StringToCoTaskMemAnsi(fileNameOnly);
                Marshal.Copy(ptrTmp, bufferIn, (int)offset, 14);
                Marshal.FreeCoTaskMem(ptrTmp);
                this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Download Info3: {0}", fileNameOnly), 7, fileNameOnly));
            }
           
            return true;
        }

        /// <summary>
        /// Send data.
        /// </summary>
        /// <param name="byTx">Send buffer.</param>
        /// <param name="maxBlockNum">Max number of blocks to send.</param>
        /// <param name="maxErrors">Max errors allowed.</param>
        /// <param name="timeout">Timeout.</param>
        /// <returns>Number of error if &lt; 0.</returns>
        private int CrcDownload(byte[] byTx, ushort maxBlockNum, ushort maxErrors, uint timeout)
        {
            if ((byTx.Length == 0) || (maxBlockNum == 0))
            {
                return -33;
            }

            ushort errorCounter = 0;
            // 0xFFFF is the start value so that the first block number the device sends is never
            // taken for a repeat.
            ushort blockNumPrev = 0xFFFF;
            ushort blockNumRecv;
            ushort i = 0;

            // Settings changed
            if (this.ProgressLimitsChanged != null)
            {
                this.ProgressLimitsChanged(0, maxBlockNum * this.fwClass.FlashBlockSize, string.Empty);
            }

            // send the remaning data
            do
            {
                // pause for event processing
                Thread.Sleep(1);

                // Uebertragung der Sektornummer in Intel-Format
                var timeOut = Environment.TickCount;

                var dataReceived = false;
                IComPortResultHandler result = null;
                // Environment.TickCount wraps after about 24.9 days of uptime. Near the wrap,
                // timeOut + timeout overflows to a negative value, and this loop may then be left
                // without reading anything.
                while (Environment.TickCount < timeOut + timeout)
                {
                    // Each read may itself block for up to 8 seconds, so the actual wait can run
                    // well past the timeout argument.
                    result = this.TheComPort.ReadByte(8000);

                    // test for next data block
                    if (result.Result)
                    {
                        dataReceived = true;
                        break;
                    }

                    Thread.Sleep(5);
                }

                if (!dataReceived)
                {
                    // error timeout
                    return -34;
                }

                blockNumRecv = result.Value;

                timeOut = Environment.TickCount;

                dataReceived = false;
                while (Environment.TickCount < timeOut + timeout)
                {
                    result = this.TheComPort.ReadByte(5000);

                    // test for next data block
                    if (result.Result)
                    {
                        dataReceived = true;
                        break;
                    }
                }

                if (!dataReceived)
                {
                    // Timeout 2
                    return -35;
                }

                // The device sends the requested block number low byte first. For example, 0x05
                // then 0x01 gives block 0x0105, which is 261.
                blockNumRecv |= (ushort)(result.Value << 8);

                // same block requested again
                if (blockNumRecv == blockNumPrev)
                {
                    errorCounter++;
                    if (maxErrors < errorCounter)
                    {
                        return -36;
                    }

                    // reset block
                    if (1 <= i)
                    {
                        i--;
                    }
                }

                blockNumPrev = blockNumRecv;

                this.DownloadProgress = i * this.fwClass.FlashBlockSize;

                // send one block
                var byteTransfered = this.TheComPort.SendData(byTx, i * this.fwClass.FlashBlockSize, this.fwClass.FlashBlockSize);

                // send less bytes as configured
                if ((byteTransfered < 0) || (byteTransfered != this.fwClass.FlashBlockSize))
                {
                    return -45;
                }

                // calculate CRC
                ushort checkSum = 0;
                for (var j = 0; j < this.fwClass.FlashBlockSize; j++)
                {
                    checkSum = CrcCalculate(checkSum, byTx[(i * this.fwClass.FlashBlockSize) + j]);
                }

                // send CRC checksum
                var result1 = this.TheComPort.SendData(BitConverter.GetBytes(checkSum), 0, 2);
                if ((result1 < 0) || (result1 != 2))
                {
                    return -45;
                }

                i++;
            }
            while (blockNumRecv < maxBlockNum - 1);

            return 0;
        }

        /// <summary>
        /// Calculates a check sum of a sector.
        /// </summary>
        /// <param name="wCheckSum">Checksum parameter.</param>
        /// <param name="byCipher">Calculation destination.</param>
        /// <returns>New check sum.</returns>
        private static ushort CrcCalculate(ushort wCheckSum, byte byCipher)
        {
            // Adds the ones' complement of the byte, widened to 16 bits, and lets the sum wrap
            // modulo 65536. Example: byte 0x01 adds 0xFFFE, and a zero byte adds 0xFFFF. The
            // device must use the same rule, so any change here makes every block fail its check.
            return wCheckSum += (ushort)(byCipher ^ 0xFFFF);
        }

        /// <summary>
        /// Checks the Ctrl Card Version.
        /// </summary>
        /// <param name="cpIn">Com port object.</param>
        /// <param name="timeout">Timeout in milli sec.</param>
        /// <param name="fw4CtrlCard">Firmwares for specific Ctrl Cards.</param>
        /// <returns>Error if != 0.</returns>
        private int CheckCtrlCard(ComPort cpIn, int timeout, uint fw4CtrlCard)
        {
            var sendNak = false;
            var sendAck = false;
            var responseByte = this.fwClass.FlashAcknowledge;

            var result = cpIn.ReadByte(timeout);

            if (result.Result)
            {
                // Bit 3 of the reply selects card version 2, otherwise version 1. The result is
                // tested as a bit mask against the supported versions. For example, a supported
                // value of 3 accepts both versions.
                uint ctrlCardVersion = ((8 & result.Value) == 8) ? 2U : 1U;

                if ((fw4CtrlCard & ctrlCardVersion) == 0)
                {
                    this.SetMessage(new MessageHandler(-38, MessageQualityTypes.Error, "Firmware does not match controller card", 7));
                    sendAck = true;
                }
            }
            else
            {
                this.SetMessage(new MessageHandler(-38, MessageQualityTypes.Error, "Error reading control card version", 7));
                sendAck = true;
            }

            if (sendAck)
            {
                responseByte = this.fwClass.FlashNak;
                sendNak = true;
            }

            // When a NAK is being sent, a failed send is ignored, because the step already fails
            // with -38.
            if (!cpIn.SendByte(responseByte) && !sendNak)
            {
                return -39;
            }

            if (sendNak)
            {
                return -38;
            }

            // is supported
            return 0;
        }

        /// <summary>
        /// Checks type of the flash. Implemented checking two types, maybe we check also capacity in future.
        /// </summary>
        /// <param name="timeout">Timeout in milli seconds.</param>
        /// <param name="manufacturerIdIn">Manufacturer Id values to check (Table).</param>
        /// <param name="singleByteCheck4ManufacturerId">True, if manufacturer Id check is only 1 byte.</param>
        /// <param name="deviceIdIn">Device Id values to check (Table).</param>
        /// <param name="singleByteCheck4DeviceId">True, if Device Id check is only 1 byte.</param>
        /// <returns>Number of error or 0 if ok.</returns>
        private int CheckFlash(int timeout, uint[] manufacturerIdIn, bool singleByteCheck4ManufacturerId, uint[] deviceIdIn, bool singleByteCheck4DeviceId)
        {
            var sendNak = false;
            var sendAck = false;
            int counter;
            var typeFound = false;
            ushort expectedValue;
            var responseByte = this.fwClass.ManufacturerIdAcknowledge;

            var bytesReceived = new byte[2];
            // Each flash ID arrives as two bytes with the low byte first. In single-byte mode only
            // the first byte is compared. An unknown ID only produces a warning and is still
            // acknowledged.
            if (this.TheComPort.ReadWord(bytesReceived, timeout))
            {
                var secondByteRead = bytesReceived[1];

                // got first two bytes of manufacturer id
                expectedValue = bytesReceived[0];

                if (!singleByteCheck4ManufacturerId)
                {
                    expectedValue |= (ushort)(secondByteRead << 8);
                }

                for (counter = 0; counter < manufacturerIdIn.Length; counter++)
                {
                    if (manufacturerIdIn[counter] == expectedValue)
                    {
                        typeFound = true;
                        break;
                    }
                }

                // output the read buffer
                if (typeFound)
                {
                    this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Check flash id 1 (Id: 0x{0:X4})   ... ok", expectedValue), 8, string.Format(CultureInfo.InvariantCulture, "0x{0:X4}", expectedValue)));
                }
                else
                {
                    this.SetMessage(new MessageHandler(41, MessageQualityTypes.Warning, string.Format(CultureInfo.InvariantCulture, "Flash identifier 1 unknown (Id: 0x{0:X4} 0x{1:X4} )", bytesReceived[0], bytesReceived[1]), 7, string.Format(CultureInfo.InvariantCulture, "0x{0:X4} 0x{1:X4}", bytesReceived[0], bytesReceived[1])));
                }
            }
            else
            {
                sendAck = true;
            }

            if (sendAck)
            {
                this.SetMessage(new MessageHandler(-40, MessageQualityTypes.Error, "Error check Manufacturer Id", 7));
                responseByte = this.fwClass.FlashNak;
                sendNak = true;
            }

            // send value
            if (!this.TheComPort.SendByte(responseByte) && !sendNak)
            {
                this.SetMessage(new MessageHandler(-41, MessageQualityTypes.Error, "Error sending response for Manufacturer Id", 7));
                return -41;
            }

            if (sendNak)
            {
                return -40;
            }

            // check second identifier
            responseByte = this.fwClass.DeviceIdAcknowledge;
            var bytesReceiveId = new byte[2];
            if (this.TheComPort.ReadWord(bytesReceiveId, timeout))
            {
                var secondByteOfDeviceId = bytesReceiveId[1];
                var firstByteOfDeviceId = bytesReceiveId[0];

                // got 2 first bytes of device id
                typeFound = false;
                expectedValue = firstByteOfDeviceId;

                if (!singleByteCheck4DeviceId)
                {
                    expectedValue |= (ushort)(secondByteOfDeviceId << 8);
                }

                for (counter = 0; counter < deviceIdIn.Length; counter++)
                {
                    if (deviceIdIn[counter] == expectedValue)
                    {
                        typeFound = true;
                        break;
                    }
                }

                // output the read buffer
                if (typeFound)
                {
                    this.SetMessage(new MessageHandler(string.Format(CultureInfo.InvariantCulture, "Check flash id 2 (Id: 0x{0:X4})   ... ok", expectedValue), 9, string.Format(CultureInfo.InvariantCulture, "0x{0:X4}", expectedValue)));
                }
                else
                {
                    this.SetMessage(new MessageHandler(42, MessageQualityTypes.Warning, string.Format(CultureInfo.InvariantCulture, "Flash identifier 2 unknown (Id: 0x{0:X4} 0x{1:X4} )", bytesReceiveId[0], bytesReceiveId[1]), 7, string.Format(CultureInfo.InvariantCulture, "0x{0:X4} 0x{1:X4}", bytesReceiveId[0], bytesReceiveId[1])));
                }
            }
            else
            {
                sendAck = true;
            }

            if (sendAck)
            {
                this.SetMessage(new MessageHandler(-42, MessageQualityTypes.Error, "Error check Device Id", 7));
                responseByte = this.fwClass.FlashNak;
                sendNak = true;
            }

            // send value
            if (!this.TheComPort.SendByte(responseByte) && !sendNak)
            {
                this.SetMessage(new MessageHandler(-43, MessageQualityTypes.Error, "Error sending response for Device Id", 7));
                return -43;
            }

            if (sendNak)
            {
                return -42;
            }

            // is supported
            return 0;
        }

        /// <summary>
        /// Sends new baud rate to device and changes the port.
        /// The functions checks the echo, sends a new byte to the device to inform that the com port has been opend with new baud rate.
        /// </summary>
        /// <param name="newBaud">New baud rate.</param>
        /// <returns>0 if ok.</returns>
        private int ChangeBaudrate(int newBaud)
        {
            // now send the new baudrate
            var responseByte = this.fwClass.GetBaudRateIndex(newBaud);

            // The device receives an index into its baud table, not the baud rate itself. Its echo
            // is read at the old rate before the port is reopened.
            if (!this.TheComPort.SendByte(responseByte))
            {
                return -28;
            }

            // read echo
            Thread.Sleep(500);
            var result = this.TheComPort.ReadByte(5000);
            if (!result.Result)
            {
                return -30;
            }

            // finally switch to new baudrate
            if (!this.TheComPort.OpenNewPort(newBaud))
            {
                return -24;
            }

            // wait some time till the device has configured its port
            Thread.Sleep(1000);

            // clear receive queue to delete old start sequenze received from device
            if (!this.TheComPort.ClearReceiveQueue())
            {
                return -24;
            }

            // The acknowledge is sent at the new rate to confirm the link. The echo that comes
            // back is only checked for arrival, not for its value.
            responseByte = this.fwClass.BaudRateAcknowledge;

            // send -> this is the second echo
            if (!this.TheComPort.SendByte(responseByte))
            {
                return -31;
            }

            // wait for echo
            result = this.TheComPort.ReadByte(5000);
            if (!result.Result)
            {
                return -32;
            }

            return 0;
        }

        /// <summary>
        /// Messages handling.
        /// </summary>
        protected void MessageHandling()
        {
            int ctr = 0;
            do
            {
                if (this.messageQueue == null)
                {
                    return;
                }

                if (this.messageQueue.Count == 0)
                {
                    // return, if work is done
                    if (this.stopWorker)
                    {
                        return;
                    }

                    // otherwise there are no messages, so wait >10ms till next check
                    Thread.Sleep(10);
                }
                else 
                {
                    try
                    {
                        // if there are more messages in queue after stop, process up to 5 of them
                        if (this.stopWorker)
                        {
                            ctr++;
                        }

                        // pass over control, so download can put next item to queue while the other one is dequeuing
                        Thread.Sleep(0);
                   
                        // if there are messages inside, dequeue them
                        lock (this.messageQueue)
                        {
                            // The Message setter raises NewMsg on this worker thread. Receivers
                            // that update Windows Forms controls must marshal the call to the UI
                            // thread.
                            this.Message = this.messageQueue.Dequeue();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }   
                }

                // loop 5x if stopWorker is set
            }
            while (ctr < 5);
        }

        /// <summary>
        /// Set a message to the Thread-Queue
        /// </summary>
        /// <param name="messageHandler">Message</param>
        private void SetMessage(MessageHandler messageHandler)
        {
            if (this.messageQueue == null)
            {
                return;
            }

            // The duplicate check runs outside the lock and uses the message type's own equality.
            // Messages that compare equal are delivered only once while they are still queued.
            if (this.messageQueue.Contains(messageHandler))
            {
                return;
            }

            lock (this.messageQueue)
            {
                this.messageQueue.Enqueue(messageHandler);
            }
        }

        /// <summary>
        /// Dispose pattern implementation.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose information.
        /// </summary>
        /// <param name="disposing">True in normal case.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && (this.messageThread != null))
            {
                if (this.messageThread.IsAlive)
                {
                    // Thread.Abort ends the message thread at once, and queued messages are
                    // dropped. Disposing does not close the com port.
                    this.messageThread.Abort();
                }
            }
        }
    }
}
