using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using Lanrovel.Engineering;
using Lanrovel.OSLoader.Communication;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// The boot-loader link through the FTDI USB serial diagnosis adapter, a serial port to the
    /// program. The adapter of a serial number is the device the setting FtdiAdapterPortName names,
    /// with the serial number in place of {0}; by default the name the system gives an FTDI
    /// adapter by its serial number.
    /// </summary>
    internal class FtdiAdapter : IBootProtocolCommunicationAdapter
    {
        private const string DefaultPortName = "/dev/serial/by-id/usb-FTDI_FT232R_USB_UART_{0}-if00-port0";

        /// <summary>The status of a transfer that worked; any other is a failure.</summary>
        private const uint StatusOk = 0;

        private const uint StatusIoError = 4;

        private readonly ComPort port = new ComPort();

        private uint readTimeout;

        public int Open(string serialNo)
        {
            string portName = string.Format(CultureInfo.InvariantCulture, ConfigurationManager.AppSettings["FtdiAdapterPortName"] ?? DefaultPortName, serialNo);
            return this.port.Open(portName, 9600) ? ErrorCodes.Ok : 2;
        }

        public int Close()
        {
            return this.port.Close() ? ErrorCodes.Ok : 1;
        }

        /// <summary>Up to bytesToRead bytes, as many as come within the read timeout.</summary>
        public IFtdiAdapterResultHandler Read(uint bytesToRead)
        {
            var data = new List<byte>();
            var clock = Stopwatch.StartNew();
            while (data.Count < bytesToRead)
            {
                IComPortResultHandler next = this.port.ReadByte((int)Math.Max(0, this.readTimeout - clock.ElapsedMilliseconds));
                if (!next.Result)
                {
                    break;
                }

                data.Add(next.Value);
            }

            return new BootProtocolCommunicationAdapter { Status = StatusOk, Value = (uint)data.Count, Data = new ReadOnlyCollection<byte>(data) };
        }

        public IFtdiAdapterResultHandler Write(byte[] buffer, int bytesToWrite)
        {
            int written = this.port.SendData(buffer, 0, (uint)bytesToWrite);
            return new BootProtocolCommunicationAdapter { Status = written < 0 ? StatusIoError : StatusOk, Value = (uint)Math.Max(0, written) };
        }

        /// <summary>A write waits until its bytes are out, so only the read timeout is kept.</summary>
        public bool SetReadWriteTimeouts(uint readTimeout, uint writeTimeout)
        {
            this.readTimeout = readTimeout;
            return true;
        }

        public bool SetFlowCtrl(uint baudRate)
        {
            return this.port.OpenNewPort((int)baudRate);
        }

        public bool ClearRxBuffer()
        {
            return this.port.ClearReceiveQueue();
        }
    }
}
