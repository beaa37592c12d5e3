/*
 * Talks to a boot-protocol device over a WinUSB interface through WinUSBNet. Open finds devices by
 * a fixed interface GUID and keeps one IN and one OUT pipe; Read and Write run asynchronous pipe
 * transfers bounded by the timeouts given to SetReadWriteTimeouts; Close aborts the pipes and
 * disposes the device. Results come back as BootProtocolCommunicationAdapter objects whose Status
 * is 0 only after a transfer finished in time, and 0x0011 otherwise.
 */
using System.Collections.Generic;
using MadWizard.WinUSBNet;
using Lanrovel.Engineering;
using System.Linq;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    public class UsbOnboardAdapter : IBootProtocolCommunicationAdapter
    {
        USBPipe readPipe;
        USBPipe writePipe;

        USBDevice usbDevice;

        public int Open(string serialNo)
        {
            var guid = new List<string> { "{40EEA1EB-EF67-4D6A-AB0B-8BB588598704}" }[0];   // Wanted interface GUID for this driver 

            USBDeviceInfo[] devices = USBDevice.GetDevices(guid);
            // Return codes: 1 means no matching device or a device that could not be opened, 2 a
            // device without pipes, and 0 success.
            if (devices == null || !devices.Any())
            {
                return 1;
            }

            // Every matching device is opened in turn, so with several devices the last one's
            // handle and pipes stay in use.
            foreach (var device in devices)
            {
                try
                {
                    usbDevice = new USBDevice(device)
                    {
                        ControlPipeTimeout = 2000
                    };
                }
                catch (USBException)
                {
                    return 1;
                }

                var pipes = usbDevice.Pipes;
                if (pipes == null || !pipes.Any())
                {
                    return 2;
                }

                // If a device has several pipes, the last IN and last OUT pipe found are kept.
                foreach (var pipe in pipes)
                {
                    if (pipe.IsIn)
                    {
                        readPipe = pipe;
                    }
                    if (pipe.IsOut)
                    {
                        writePipe = pipe;
                    }
                }
            }
            return 0;
        }

        public int Close()
        {
            try
            {
                // Pipe errors are ignored so that disposal still runs.
                readPipe?.Abort();
                writePipe?.Abort();
            }
            catch(USBException)
            {
            }
            try
            {
                usbDevice?.Dispose();
            }
            catch (USBException)
            {
                return 1;
            }

            return 0;   // 0 = success
        }

        public IFtdiAdapterResultHandler Read(uint bytesToRead)
        {

            var result = new BootProtocolCommunicationAdapter
            {
                Status = 0x0011
            };

            // The buffer has the full bytesToRead length and Data wraps all of it. With
            // bytesToRead 64 and 10 bytes received, Value is 10 and Data has 64 entries, the rest
            // zero.
            var bufferRead = new byte[bytesToRead];
            try
            {
                if (readPipe == null)
                {
                    return new BootProtocolCommunicationAdapter()
                    {
                        Status = 0x0011,
                        Value = 0,
                        Data = new ReadOnlyCollection<byte>(new byte[] { })
                    };
                }
                var res = readPipe.BeginRead(
                    buffer: bufferRead,
                    offset: 0,
                    count: (int)bytesToRead,
                    callback: null,
                    state: null);

                // ReadTimeout is 0 until SetReadWriteTimeouts is called, and a wait of 0 returns
                // at once.
                if (System.Threading.WaitHandle.WaitAll(new[] { res.AsyncWaitHandle }, ReadTimeout))
                {
                    result.Status = 0;
                    var readBytes = readPipe.EndRead(res);
                    result.Value = (uint)readBytes;
                    result.Data = new ReadOnlyCollection<byte>(bufferRead);
                }
                else // wait timeout
                {
                    try
                    {
                        // On timeout the pending read is aborted and then ended; Status stays
                        // 0x0011 with empty data.
                        readPipe.Abort();
                        readPipe.EndRead(res);
                    }
                    catch (USBException)
                    {
                    }
                    result.Value = 0;
                    result.Data = new ReadOnlyCollection<byte>(new byte[] { });
                }
            }
            catch (USBException)
            {
                return new BootProtocolCommunicationAdapter()
                {
                    Status = 0x0011,
                    Value = 0,
                    Data = new ReadOnlyCollection<byte>(new byte[] { })
                };
            }
            return result;
        }

        public IFtdiAdapterResultHandler Write(byte[] buffer, int bytesToWrite)
        {
            var result = new BootProtocolCommunicationAdapter()
            {
                Status = 0x0011,
                Value = 0
            };

            if (writePipe == null)
            {
                return new BootProtocolCommunicationAdapter { Status = 0x0011, Value = 0 };
            }

            try
            {
                var res = writePipe.BeginWrite(buffer, 0, bytesToWrite, null, null);
                // On timeout the write is neither aborted nor ended, and the result keeps Status
                // 0x0011 and Value 0.
                if (System.Threading.WaitHandle.WaitAll(new[] { res.AsyncWaitHandle }, WriteTimeout))
                {
                    result.Status = 0;
                    writePipe.EndWrite(res);
                    result.Value = (uint)bytesToWrite;
                }
            }
            catch (USBException)
            {
                return new BootProtocolCommunicationAdapter { Status = 0x0011, Value = 0 };
            }

            return result;
        }

        /// <summary>
        /// The baud rate is ignored and true is returned.
        /// </summary>
        public bool SetFlowCtrl(uint baudRate)
        {
            return true;
        }

        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        public bool SetReadWriteTimeouts(uint readTimeout, uint writeTimeout)
        {
            // The uint values are cast to int, so values above int.MaxValue turn negative. For
            // example, uint.MaxValue becomes -1, which WaitHandle treats as an infinite wait.
            ReadTimeout = (int)readTimeout;
            WriteTimeout = (int)writeTimeout;
            return true;
        }

        public bool ClearRxBuffer()
        {
            // Aborting the IN pipe cancels any pending read before true is returned.
            readPipe?.Abort();
            return true;
        }
    }
}
