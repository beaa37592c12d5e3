/*
 * Carries GCI request and response frames over a WinUSB bulk device, framing each one with a
 * two-byte hash. Connect opens the bus first, picking the device by interface GUID and optional
 * serial number and keeping its IN and OUT pipes, and only then runs the GCI connect; Disconnect
 * undoes these in the reverse order. TransmitRqstFrame appends the hash and writes with a timeout
 * and one retry. ReceiveRespFrame waits a configurable delay, reads, checks and strips the hash,
 * and trims a stray byte from certain frame sizes. The pipes and device are shared state set by
 * ConnectBus, so the frame methods need a successful Connect first.
 */
namespace Soltano.Driver.UsbHash
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Common;
    using Common.Gci;
    using Contracts;
    using ErrorCodes;
    using Logger.Contracts;
    using MadWizard.WinUSBNet;

    /// <summary>
    /// The <see cref="LinkUsbHash"/> Driver type.
    /// </summary>
    public class LinkUsbHash : LinkUsingGci
    {
        /// <summary>
        /// Bulk IN pipe used by ReceiveRespFrame. ConnectBus sets it to the last IN pipe the device
        /// lists, and it stays null until then.
        /// </summary>
        private USBPipe readPipe;
        /// <summary>
        /// Bulk OUT pipe used by TransmitRqstFrame. It is set the same way as readPipe, and its
        /// policy forces short-packet termination.
        /// </summary>
        private USBPipe writePipe;
        /// <summary>
        /// Open device handle. ConnectBus keeps it only for the device that matched and disposes
        /// every other candidate; DisconnectBus disposes the kept one.
        /// </summary>
        private USBDevice usbDevice;
        /// <summary>
        /// Connection string of the form "&lt;guid&gt;_&lt;serial&gt;", split in ConnectBus; a
        /// serial of "0" accepts any device with that GUID.
        /// </summary>
        private readonly string connectionUsb;

        #region Frame handling constants

        /// <summary>
        /// Width passed to FnvHash; a 16-bit hash fills the two-byte HashBytes trailer.
        /// </summary>
        private const byte NumberOfBits = 16;
        /// <summary>
        /// Size of the hash trailer appended to each sent frame and expected at the end of each
        /// received one.
        /// </summary>
        private const byte HashBytes = 2;

        /// <summary>
        /// Default pause in ms before each receive, overridable through the "RxDelayTime" config
        /// entry.
        /// </summary>
        private const int RxDelayTime = 20;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LinkUsbHash"/> class.
        /// </summary>
        /// <param name="driverParent">The parent driver who created this driver instance.</param>
        /// <param name="connection">The connection parameter.</param>
        /// <param name="configData">Dictionary with configuration data, for example driver revision</param>
        /// <param name="logging">the logger instance to be used. Can be NULL.</param>
        public LinkUsbHash(DriverCommon driverParent, string connection, Dictionary<string, string> configData, ISoltanoLog logging)
            : base(driverParent, configData, logging, LogCat.GciDrivers)
        {
            this.Log.RNeop?.Neop("create", connection, this.LogMask, null, null, null, null, null, null, null, null, null, null, ".ctor");
            this.Id = "USB";

            // Only stored here; parsing and the device lookup wait until ConnectBus.
            this.connectionUsb = connection;
            this.Log.RNeop?.Neop("leave", this.LogMask, null, null, null, null, null, null, null, null, null, null, null, ".ctor");
        }

        /// <summary>
        /// connect.
        /// </summary>
        /// <returns>DriverResult</returns>
        public override DriverResult Connect()
        {
            this.Log.RNeop?.Neop("enter", this.Id, this.LogMask, null, null, null, null, null, null, null, null, null, null, "Connect");
            // Cleared so that a prior Disconnect does not leave the flag set for the new session.
            this.DisconnectPending = false;

            var ret = this.ConnectBus();
            if (ret.Failed)
            {
                // On either connect failure the GCI properties are reset to a fresh object, so no
                // values from an earlier session remain.
                this.GciProperties = new GciProperties();
                this.Log.ROn?.Abort("bus connect failed", this.Id, ret.ErrorCode, this.LogMask, null, null, null, null, null, null, null, null, null, "Connect");
                return ret;
            }

            // Set once the bus is open and before the GCI step, so Connected is already true while
            // ConnectGci runs and remains true if it fails.
            this.Connected = true;

            ret = this.ConnectGci();
            if (ret.Failed)
            {
                this.GciProperties = new GciProperties();
                this.Log.ROn?.Abort("GCI connect failed", this.Id, ret.ErrorCode, this.LogMask, null, null, null, null, null, null, null, null, null, "Connect");
                return ret;
            }

            // Device type and properties are read only after both connect steps succeeded; the
            // result returned is the one from ConnectGci.
            this.GetDeviceType();
            this.SetGciPropertiesByDeviceInfo(this.DeviceInfo, ConnectionType.USB);
            this.Log.RNeop?.Neop("leave", this.Id, ret.ErrorCode, this.LogMask, null, null, null, null, null, null, null, null, null, "Connect");
            return ret;
        }

        /// <summary>
        /// disconnect.
        /// </summary>
        /// <returns>DriverResult</returns>
        public override DriverResult Disconnect()
        {
            this.Log.RNeop?.Neop("enter", this.Id, this.LogMask, null, null, null, null, null, null, null, null, null, null, "Disconnect");

            // The flag is raised before anything is torn down. DisconnectGci runs while the pipes
            // are still open, then DisconnectBus aborts and disposes them. Only the bus result is
            // returned; the GCI disconnect result is not checked.
            this.DisconnectPending = true;
            this.DisconnectGci();
            var ret = this.DisconnectBus();
            this.Connected = false;
            this.Log.RNeop?.Neop("leave", this.Id, ret.ErrorCode, this.LogMask, null, null, null, null, null, null, null, null, null, "Disconnect");
            return ret;
        }

        /// <summary>
        /// Checks whether the errcode might indidate a connection error.
        /// Connection errors support a retry.
        /// </summary>
        /// <param name="errCode">The error code to check.</param>
        /// <returns>Yes/No.</returns>
        public override bool IsConnectionError(uint errCode)
        {
            // True means the caller may retry. That covers a command timeout, which both frame
            // methods return on TX/RX timeout, or the one other code listed here.
            return
                errCode == DriverResult.LLDD_RESULT_COMMAND_TIMEOUT ||
                errCode == 102449u;
        }


        #region IDriver

        /// <summary>
        /// Transmit a frame.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="timeout">The transmission timeout [ms].</param>
        /// <returns>TxFrameRes</returns>
        /// <remarks>Caller (driver) has to allocate send buffer.</remarks>
        public override TxFrameRes TransmitRqstFrame(byte[] data, int timeout)
        {
            this.Log.RNeop?.Neop("enter", this.Id, data.Length, timeout, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "TransmitRqstFrame");

            // check input
            if (0 == timeout)
            {
                this.Log.ROn?.Abort("invalid timeout", this.Id, timeout, DriverResult.LLDD_RESULT_INVALID_PARAMETER, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "TransmitRqstFrame");
                return new TxFrameRes(DriverResult.LLDD_RESULT_INVALID_PARAMETER);
            }

            if (data.Length == 0)
            {
                this.Log.ROn?.Abort("invalid data", this.Id, timeout, DriverResult.LLDD_RESULT_INVALID_TRANSMIT_BUFFER, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "TransmitRqstFrame");
                return new TxFrameRes(DriverResult.LLDD_RESULT_INVALID_TRANSMIT_BUFFER);
            }

            // The frame is copied into a buffer two bytes longer, so the caller's array is left
            // untouched. For example, a 10-byte frame becomes 12 bytes, with the hash filling
            // indexes 10 and 11.
            var sendData = new byte[data.Length + HashBytes];
            Buffer.BlockCopy(data, 0, sendData, 0, data.Length);
            CreateHash(sendData, data.Length);
            this.Log.RStd?.Std("TX", sendData, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, null, null, "TransmitRqstFrame");

            try
            {

                // The blocking Write runs on a pool task so the call can give up after timeout ms.
                // On expiry, Abort is called on the pipe and the same buffer is written once more.
                // A second expiry returns a command timeout.
                if (!Task.Run(() => this.writePipe.Write(sendData)).Wait(timeout))
                {
                    this.writePipe.Abort();
                    this.Log.ROn?.Abort("TX timeout. Will retry", this.Id, DriverResult.LLDD_RESULT_COMMAND_TIMEOUT, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, null, "TransmitRqstFrame");

                    // retry here because LDP stick and some long cables cause data loss
                    if (!Task.Run(() => this.writePipe.Write(sendData)).Wait(timeout))
                    {
                        this.writePipe.Abort();
                        this.Log.ROn?.Abort("TX timeout", this.Id, DriverResult.LLDD_RESULT_COMMAND_TIMEOUT, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, null, "TransmitRqstFrame");
                        return new TxFrameRes(new DriverResult(DriverResult.LLDD_RESULT_COMMAND_TIMEOUT));
                    }
                }
            }
            catch (Exception e) when (e is AggregateException && e.HResult == -2146233088)
            {
                this.Log.ROn?.Catch("ABORT: AggregateException", this.Id, e.ToString(), DriverResult.LLDD_RESULT_COMMAND_TIMEOUT, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "TransmitRqstFrame");
                return new TxFrameRes(new DriverResult(DriverResult.LLDD_RESULT_COMMAND_TIMEOUT));
            }
            catch (Exception e)
            {
                this.Log.ROn?.Catch("ABORT: any Exception", this.Id, e.ToString(), e.HResult, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "TransmitRqstFrame");
                return new TxFrameRes(e.HResult, LanrovelExtErrorClass.ErrorPcTransferError);
            }

            // Signalled only after a write completed within the time limit.
            this.TxEvent.Set();

            // Send OK.
            var ret = new TxFrameRes((uint)sendData.Length);
            this.Log.RNeop?.Neop("leave", this.Id, data.Length, timeout, ret.Size, this.LogMask, LogCat.RawData, null, null, null, null, null, null, "TransmitRqstFrame");
            return ret;
        }

        /// <summary>
        /// Receive a response frame.
        /// </summary>
        /// <param name="bufferSize">The receive buffer size.</param>
        /// <param name="timeout">The rx timeout in ms.</param>
        /// <returns>RxFrameRes</returns>
        /// <remarks>Caller (driver/targetaccess) has to allocate receive buffer.</remarks>
        public override RxFrameRes ReceiveRespFrame(uint bufferSize, int timeout)
        {
            this.Log.RStd?.Std("enter", this.Id, bufferSize, timeout, this.LogMask, null, null, null, null, null, null, null, null, "ReceiveRespFrame");

            // Give the Bridge a chance to recover
            var rxDelayTime = (int) DriverHelper.GetConfigValue(this.ConfigData, "RxDelayTime", RxDelayTime, typeof(int), this.Log, this.LogMask);
            this.Log.RNeop?.Neop("RxDelayTime", this.Id, rxDelayTime, this.LogMask, null, null, null, null, null, null, null, null, null, "ReceiveRespFrame");
            Thread.Sleep(rxDelayTime);

            // check input
            if (0 == timeout)
            {
                this.Log.ROn?.Abort("invalid timeout", this.Id, timeout, DriverResult.LLDD_RESULT_INVALID_PARAMETER, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "ReceiveRespFrame");
                return new RxFrameRes(DriverResult.LLDD_RESULT_INVALID_PARAMETER);
            }

            // Up the receive buffer size as we have to take the hash into account
            bufferSize += HashBytes;

            var data = new byte[bufferSize];
            int readBytes;

            try
            {
                // The read is started asynchronously, and its wait handle is waited on for timeout
                // ms; WaitAll with a single handle acts as one plain wait.
                var result = this.readPipe.BeginRead(data, 0, (int) bufferSize, null, null);
                if (WaitHandle.WaitAll(new WaitHandle[] { result.AsyncWaitHandle }, timeout))
                {
                    readBytes = this.readPipe.EndRead(result);
                }
                else
                {
                    // On expiry, EndRead is still called for the started read before the timeout
                    // result is returned; the byte count it yields is only logged.
                    readBytes = this.readPipe.EndRead(result);

                    // Treat a RX timeout as an error right away and exit
                    this.Log.ROn?.Abort("RX timeout", this.Id, DriverResult.LLDD_RESULT_COMMAND_TIMEOUT, readBytes, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "ReceiveRespFrame");
                    return new RxFrameRes(new DriverResult(DriverResult.LLDD_RESULT_COMMAND_TIMEOUT));
                }
            }
            catch (Exception e) when (e is AggregateException && e.HResult == -2146233088)
            {
                this.Log.ROn?.Catch("ABORT: AggregateException", this.Id, e.ToString(), DriverResult.LLDD_RESULT_COMMAND_TIMEOUT, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "ReceiveRespFrame");
                return new RxFrameRes(DriverResult.LLDD_RESULT_COMMAND_TIMEOUT);
            }
            catch (Exception e)
            {
                this.Log.ROn?.Catch("ABORT: on any Exception", this.Id, e.ToString(), e.HResult, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "ReceiveRespFrame");
                return new RxFrameRes(e.HResult, LanrovelExtErrorClass.ErrorPcTransferError);
            }

            // The device appends a HashBytes-long hash, so the payload is readBytes minus 2. A
            // read shorter than 2 bytes carries no hash and is reported as a timeout.
            if (readBytes < HashBytes)
            {
                this.Log.ROn?.Abort("RX frame too short", this.Id, DriverResult.LLDD_RESULT_COMMAND_TIMEOUT, readBytes, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "ReceiveRespFrame");
                return new RxFrameRes(new DriverResult(DriverResult.LLDD_RESULT_COMMAND_TIMEOUT));
            }

            // The payload excludes the trailing hash; for example, 66 read bytes leave 64 payload
            // bytes copied into buffer.
            var lengthOfResponse = readBytes - HashBytes;
            var buffer = new byte[lengthOfResponse];
            Array.Copy(data, 0, buffer, 0, lengthOfResponse);

            // check incoming hash
            if (!CheckReceivedHash(readBytes, data, buffer, out var hash, out var hashCalculated))
            {
                this.Log.ROn?.Error("Hash not valid", this.Id, hash, hashCalculated, this.LogMask, LogCat.Framework, null, null, null, null, null, null, null, "ReceiveRespFrame");
                return new RxFrameRes(LanrovelErrorCodes.ErrDataInvalid);
            }
            else
            {
                this.Log.RStd?.Std("Hash valid", this.Id, hash, hashCalculated, this.LogMask, LogCat.Framework, null, null, null, null, null, null, null, "ReceiveRespFrame");
            }

            // Some devices do not send proper lenght as response.
            switch (readBytes)
            {
                case 65:
                case 129:
                case 193:
                    buffer = RepairRespFrame(buffer, ref lengthOfResponse);
                    this.Log.RStd?.Std("Byte removed", this.Id, readBytes, lengthOfResponse, this.LogMask, LogCat.Framework, null, null, null, null, null, null, null, "ReceiveRespFrame");
                    break;
            }

            // Logs the raw read buffer, including the hash and any unused tail.
            this.Log.RStd?.Std("leave RX", this.Id, data, 0, this.LogMask, LogCat.RawData, null, null, null, null, null, null, null, "ReceiveRespFrame");
            // lengthOfResponse already accounts for a byte removed by RepairRespFrame.
            return new RxFrameRes(buffer, lengthOfResponse);
        }

        /// <summary>
        /// Repair broken response frames.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="gciSize">The gci size.</param>
        /// <returns>The repaired response data.</returns>
        private static byte[] RepairRespFrame(byte[] data, ref int gciSize)
        {
            // Some devices do not send proper length as response.
            if (data[0].Equals(0x01) && data[4].Equals(0x36) && (data[2] & 0x80) != 0 && data[0x3e].Equals(0xab))
            {
                // Each branch requires byte 0 to be 0x01, bit 7 of byte 2 to be set, byte 4 to
                // hold the value for that size, and 0xab at the last payload index. Only then is
                // that byte dropped and gciSize lowered by one; if no branch matches, nothing
                // changes.
                data = data.Where((value, index) => index != 0x3e).ToArray();
                gciSize--;
            }
            else if (data[0].Equals(0x01) && data[4].Equals(0x76) && (data[2] & 0x80) != 0 && data[0x7e].Equals(0xab))
            {
                // For example, with 129 bytes read, the 127-byte payload ends at index 0x7e; if
                // that byte is 0xab, the result is 126 bytes long.
                data = data.Where((value, index) => index != 0x7e).ToArray();
                gciSize--;
            }
            else if (data[0].Equals(0x01) && data[4].Equals(0xB6) && (data[2] & 0x80) != 0 && data[0xbe].Equals(0xab))
            {
                data = data.Where((value, index) => index != 0xbe).ToArray();
                gciSize--;
            }

            // A new, shorter array is returned when a byte was removed; otherwise the same array
            // reference comes back.
            return data;
        }

        #endregion

        #region Connect/Disconnect

        /// <summary>
        /// Connect to the USB interface.
        /// </summary>
        /// <returns>Success/failed.</returns>
        protected override DriverResult ConnectBus()
        {
            this.Log.RNeop?.Neop("enter", this.Id, this.connectionUsb, this.LogMask, null, null, null, null, null, null, null, null, null, "ConnectBus");

            // Expects "<guid>_<serial>". With no underscore, args[1] throws an
            // IndexOutOfRangeException, which is not caught in this method.
            var args = this.connectionUsb.Split('_');
            var guid = args[0];
            var serialNumber = args[1];

            USBDeviceInfo[] devices;

            try
            {
                // GetDevices lists the devices exposing this device interface GUID; a USBException
                // while listing is reported as device not available.
                devices = USBDevice.GetDevices(guid);

                this.Log.RNeop?.Neop($"Number of devices for GUID {guid}: {devices.Length}", this.LogMask, null, null, null, null, null, null, null, null, null, null, null, "ConnectBus");

                if (devices.Length == 0)
                {
                    this.Log.RNeop?.Neop("No device with GUID " + guid + ".", this.LogMask, null, null, null, null, null, null, null, null, null, null, null, "ConnectBus");
                    return new DriverResult(DriverResult.LLDD_RESULT_DEVICE_NA);
                }
            }
            catch (USBException e)
            {
                this.Log.ROn?.Abort("Exception on GetDevices.", e.ToString(), DriverResult.LLDD_RESULT_DEVICE_NA, this.LogMask, null, null, null, null, null, null, null, null, null, "ConnectBus");
                return new DriverResult(DriverResult.LLDD_RESULT_DEVICE_NA);
            }

            if (devices.Length == 0)
            {
                this.Log.ROn?.Abort("No device", DriverResult.LLDD_RESULT_DEVICE_NA, this.LogMask, null, null, null, null, null, null, null, null, null, null, "ConnectBus");
                return new DriverResult(DriverResult.LLDD_RESULT_DEVICE_NA);
            }

            foreach (var deviceInfo in devices)
            {
                try
                {
                    // Any handle kept from an earlier candidate or connection is disposed before
                    // the next device is opened.
                    this.usbDevice?.Dispose();
                    this.usbDevice = new USBDevice(deviceInfo);
                    var descriptor = this.usbDevice.Descriptor;

                    this.Log.RNeop?.Neop("UsbDevice created: Manufacturer=" + descriptor.Manufacturer
                                                                             + "; Name=" + descriptor.FullName
                                                                             + "; Product=" + descriptor.Product
                                                                             + "; Serial number=" + descriptor.SerialNumber,
                        this.LogMask, null, null, null, null, null, null, null, null, null, null, null, "ConnectBus");

                    // A serial of "0" is a wildcard, so the first listed device is taken.
                    // Otherwise a non-matching device is closed and the loop moves on; if none
                    // matches, usbDevice stays null.
                    if (!serialNumber.Equals("0") && !descriptor.SerialNumber.Equals(serialNumber))
                    {
                        this.usbDevice.Dispose();
                        this.usbDevice = null;
                        continue;
                    }
                }
                catch (USBException e)
                {
                    // A failure on any candidate ends the search at once instead of trying the
                    // next device.
                    this.usbDevice?.Dispose();
                    this.Log.ROn?.Error("failed to retrieve usb device", e.ToString(), DriverResult.LLDD_RESULT_DEVICE_NA, this.LogMask, LogCat.USB, null, null, null, null, null, null, null, null, "ConnectBus");
                    return new DriverResult(DriverResult.LLDD_RESULT_DEVICE_NA);
                }


                // Interfaces are enumerated only when this log level is on, because the loop
                // exists just for logging.
                if (this.Log.NeopReleased)
                {
                    foreach (var usbInterface in this.usbDevice.Interfaces)
                    {
                        this.Log.RNeop?.Neop($"interface protocol: {usbInterface.Protocol}", this.connectionUsb, this.LogMask, LogCat.USB, null, null, null, null, null, null, null, null, null, "ConnectBus");
                    }
                }

                // Every pipe is visited, so when a device has several IN or OUT pipes, the last
                // one of each kind wins.
                foreach (var usbPipe in this.usbDevice.Pipes)
                {
                    if (usbPipe.IsIn)
                    {
                        this.readPipe = usbPipe;
                        var packSize = this.readPipe.MaximumPacketSize;

                        this.Log.RNeop?.Neop($"read pipe max packet size", this.connectionUsb, packSize, this.LogMask, LogCat.USB, null, null, null, null, null, null, null, null, "ConnectBus");
                        // The pipe itself applies a per-transfer timeout of 5000 ms, separate from
                        // the timeout passed to ReceiveRespFrame.
                        this.readPipe.Policy.PipeTransferTimeout = 5000;
                    }
                    if (usbPipe.IsOut)
                    {
                        this.writePipe = usbPipe;
                        var packSize = this.writePipe.MaximumPacketSize;

                        this.Log.RNeop?.Neop($"write pipe max packet size", this.connectionUsb, packSize, this.LogMask, LogCat.USB, null, null, null, null, null, null, null, null, "ConnectBus");

                        // For out pipe: (If this policy is enabled (set to true) the last packet is always a
                        // short packet to signal the end of the transfer. If the last packet is exactly
                        // the same size as the maximum bulk endpoint size, an extra zero length packet
                        // (ZLP) is sent to signal the end of the transfer. Apparently this is not always
                        // recognized correctly, and the microcontroller always waits for the ZLP.
                        this.writePipe.Policy.ShortPacketTerminate = true;
                    }
                }

                // Reached only for the accepted device, so the search stops at the first match.
                break;
            }

            // Null when every candidate was rejected by serial number.
            if (this.usbDevice == null)
            {
                return new DriverResult(DriverResult.LLDD_RESULT_DEVICE_NA);
            }

            this.Log.RNeop?.Neop("leave", this.Id, this.LogMask, null, null, null, null, null, null, null, null, null, null, "ConnectBus");
            return new DriverResult();
        }

        /// <summary>
        /// Disconnect from USB interface.
        /// </summary>
        /// <returns>Success/failed.</returns>
        protected override DriverResult DisconnectBus()
        {
            this.Log.RNeop?.Neop("enter", this.Id, this.LogMask, null, null, null, null, null, null, null, null, null, null, "DisconnectBus");

            // either read/write thread have us stuck, so we just kill it. otherwise either one would have stopped after the first round.
            try
            {
                // Both pipes are aborted before the device is disposed. A failure here is logged
                // and does not stop disposal. If ConnectBus never set the pipes, the resulting
                // NullReferenceException also lands in this catch.
                this.readPipe.Abort();
                this.writePipe.Abort();
            }
            catch (Exception e)
            {
                this.Log.ROn?.Error("disconnect failed - failed to abort pipe", this.connectionUsb, e.ToString(), this.LogMask, LogCat.USB, null, null, null, null, null, null, null, null, "DisconnectBus");
            }

            try
            {
                this.usbDevice.Dispose();
            }
            catch (Exception e)
            {
                this.Log.ROn?.Error("disconnect failed - failed to dispose usb device", this.connectionUsb, e.ToString(), this.LogMask, LogCat.USB, null, null, null, null, null, null, null, null, "DisconnectBus");
            }


            this.Log.RNeop?.Neop("leave", this.Id, this.LogMask, null, null, null, null, null, null, null, null, null, null, "DisconnectBus");
            // Success is returned even when the abort or the dispose failed; those failures are
            // only logged.
            return new DriverResult();
        }

        #endregion

        #region CRC
        /// <summary>
        /// Create a hash code ...
        /// </summary>
        /// <param name="sendData">The data to add hash to.</param>
        /// <param name="dataLength">The length of the data to hash.</param>
        private static void CreateHash(byte[] sendData, int dataLength)
        {
            // This is our hash function
            var hashObject = new FnvHash();

            // Only the first dataLength bytes are hashed. The hash is then written from index
            // dataLength onward, so sendData needs spare room after the data; both callers
            // allocate HashBytes extra bytes for it.
            var hash = hashObject.HashCore(sendData, (uint)dataLength, NumberOfBits);
            Buffer.BlockCopy(hash, 0, sendData, dataLength, hash.Length);
        }

        /// <summary>
        /// Check the incoming bufferdata.
        /// </summary>
        /// <param name="rxCnt">The number of bytes received.</param>
        /// <param name="buffer">The total buffer.</param>
        /// <param name="data">The received data.</param>
        /// <param name="hashFromDevice">The hashcode received.</param>
        /// <param name="hashCalculated">The calculated hash.</param>
        /// <returns>Whether the check succeeded.</returns>
        private static bool CheckReceivedHash(int rxCnt, byte[] buffer, byte[] data, out byte[] hashFromDevice, out byte[] hashCalculated)
        {
            // The received frame is copied with its hash but trimmed to rxCnt, so the unused tail
            // of the receive buffer is left out of the comparison.
            var allReceivedData = new byte[rxCnt];
            Array.Copy(buffer, 0, allReceivedData, 0, rxCnt);

            // The payload is copied into a same-sized array. CreateHash then writes the recomputed
            // hash at index data.Length, which equals rxCnt minus 2 because data is the payload
            // buffer.
            var dataToHash = new byte[rxCnt];
            Array.Copy(data, dataToHash, rxCnt - HashBytes);

            CreateHash(dataToHash, data.Length);

            // The payload bytes match by construction, so comparing the whole frames checks only
            // the two hash bytes. For example, with rxCnt 66, bytes 0 to 63 are equal and bytes 64
            // and 65 decide.
            var result = allReceivedData.SequenceEqual(dataToHash);

            // Both hashes are returned only so that ReceiveRespFrame can log them.
            hashFromDevice = new byte[HashBytes];
            Array.Copy(allReceivedData, rxCnt - HashBytes, hashFromDevice, 0, HashBytes);

            hashCalculated = new byte[HashBytes];
            Array.Copy(dataToHash, rxCnt - HashBytes, hashCalculated, 0, HashBytes);

            return result;
        }

        #endregion
    }
}
