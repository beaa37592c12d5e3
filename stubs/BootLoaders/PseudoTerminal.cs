// Stands in for the serial cable between the program and a device: a pseudo-terminal pair of
// Linux. The program opens SlavePath as its serial port; the device, run on a thread of its own,
// reads and writes the master side. When the program closes its side (DTR goes low), the device
// sees the line hang up.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BootLoaders
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int ReadWrite = 2, NoControllingTerminal = 0x100;
        private const short PollIn = 1, PollHangUp = 0x10;
        private readonly int master;
        private readonly Thread device;
        private volatile bool stop;

        /// <summary> makes the pair and runs the device on it until disposed </summary>
        public PseudoTerminal(Action<PseudoTerminal> run)
        {
            master = posix_openpt(ReadWrite | NoControllingTerminal);
            var name = new StringBuilder(128);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, (IntPtr)name.Capacity) != 0)
                throw new InvalidOperationException("no pseudo-terminal: " + Marshal.GetLastWin32Error());
            SlavePath = name.ToString();
            device = new Thread(() =>
            {
                try { run(this); }
                catch (OperationCanceledException) { }
            }) { IsBackground = true };
            device.Start();
        }

        public string SlavePath { get; }

        /// <summary> whether the program's side was closed since the device last cleared it </summary>
        public bool HungUp { get; set; }

        /// <summary> the next byte from the program; throws OperationCanceledException once disposed </summary>
        public byte ReadByte()
        {
            var value = new byte[1];
            while (true)
            {
                if (stop)
                    throw new OperationCanceledException();
                var poll = new PollFd { Fd = master, Events = PollIn };
                if (Poll(ref poll, 1, 50) > 0)
                {
                    if ((poll.Revents & PollIn) != 0 && read(master, value, (IntPtr)1) == (IntPtr)1)
                        return value[0];
                    HungUp |= (poll.Revents & PollHangUp) != 0;
                    Thread.Sleep(20);
                }
            }
        }

        public byte[] Read(int count)
        {
            var bytes = new byte[count];
            for (var i = 0; i < count; i++)
                bytes[i] = ReadByte();
            return bytes;
        }

        public void Write(params byte[] bytes)
        {
            write(master, bytes, (IntPtr)bytes.Length);
        }

        public void Dispose()
        {
            stop = true;
            device.Join();
            close(master);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern int ptsname_r(int fd, StringBuilder name, IntPtr length);
        [DllImport("libc", EntryPoint = "poll")] private static extern int Poll(ref PollFd fd, uint count, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
