using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Lanrovel.OSLoader.Communication
{
    /// <summary>
    /// The serial port a GlobalDrive firmware is loaded through: the terminal device the port name
    /// gives (e.g. /dev/ttyS0), read and written as a file. Its line is set up with stty: raw 8N1 at
    /// the baud rate, no flow control, and a read that waits at most 0.1 s for a byte, so that
    /// reads can give up after their timeout. Closing the port drops DTR (hupcl), opening raises it.
    /// It is read and written through two streams: Mono's FileStream writes back what it read when
    /// one stream does both on a terminal.
    /// </summary>
    public class ComPort
    {
        private string portName;
        private int baudRate;
        private FileStream input;
        private FileStream output;

        public bool Open(string portName, int baudRate)
        {
            this.Close();
            this.portName = portName;
            return this.OpenNewPort(baudRate);
        }

        public bool Close()
        {
            this.input?.Dispose();
            this.output?.Dispose();
            this.input = null;
            this.output = null;
            return true;
        }

        /// <summary>Sets the line to the baud rate, opening the port when it is not open.</summary>
        public bool OpenNewPort(int baudRate)
        {
            try
            {
                if (this.input == null)
                {
                    this.input = new FileStream(this.portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    this.output = new FileStream(this.portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                }

                this.baudRate = baudRate;
                return SetLine(this.portName, baudRate.ToString(CultureInfo.InvariantCulture) + " raw -echo cs8 -parenb -cstopb -crtscts -ixon hupcl min 0 time 1");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                this.Close();
                return false;
            }
        }

        /// <summary>Drops what has come in and was not read yet.</summary>
        public bool ClearReceiveQueue()
        {
            var buffer = new byte[256];
            if (this.input == null)
            {
                return false;
            }

            try
            {
                while (this.input.Read(buffer, 0, buffer.Length) > 0)
                {
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool SendByte(byte value)
        {
            return this.SendData(new[] { value }, 0, 1) == 1;
        }

        /// <summary>Writes count bytes from offset; gives the count written, -1 on failure.</summary>
        public int SendData(byte[] buffer, uint offset, uint count)
        {
            if (this.output == null)
            {
                return -1;
            }

            try
            {
                this.output.Write(buffer, (int)offset, (int)count);
                this.output.Flush();
                return (int)count;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException)
            {
                return -1;
            }
        }

        /// <summary>The next byte that comes within the timeout (ms).</summary>
        public IComPortResultHandler ReadByte(int timeout)
        {
            var value = new byte[1];
            return new ComPortResultHandler { Result = this.Read(value, timeout), Value = value[0] };
        }

        /// <summary>The next two bytes, both within the timeout (ms).</summary>
        public bool ReadWord(byte[] word, int timeout)
        {
            return this.Read(word, timeout);
        }

        /// <summary>Holds DTR low for lowTime ms by closing the port, then high for highTime ms.</summary>
        public bool ToggleDtrSignal(int lowTime, int highTime)
        {
            this.Close();
            Thread.Sleep(lowTime);
            bool open = this.OpenNewPort(this.baudRate);
            Thread.Sleep(highTime);
            return open;
        }

        /// <summary>Fills the buffer with what comes within the timeout (ms); false when it does not fill.</summary>
        private bool Read(byte[] buffer, int timeout)
        {
            var clock = Stopwatch.StartNew();
            var count = 0;
            if (this.input == null)
            {
                return false;
            }

            try
            {
                while (count < buffer.Length && clock.ElapsedMilliseconds < timeout)
                {
                    count += this.input.Read(buffer, count, buffer.Length - count);
                }
            }
            catch (IOException)
            {
                return false;
            }

            return count == buffer.Length;
        }

        private static bool SetLine(string device, string settings)
        {
            try
            {
                using (Process stty = Process.Start(new ProcessStartInfo("stty", "-F \"" + device + "\" " + settings) { UseShellExecute = false }))
                {
                    stty.WaitForExit();
                    return stty.ExitCode == 0;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
