// Stand-in for a device that programs its own firmware (a device behind the "Ethernet NRT" driver, a
// controller behind OPC UA): its parameter table, by number (the driver's code, the controller's index)
// and subnumber, and its own programming of a firmware that was uploaded to its file system
// (ROOT/tmp/tmp.firmware), started by its parameter 1200. Programming checks the uploaded files (there
// must be some, none of them empty); it then reports 20, 40, 60, 80 and 100 percent in parameter 1201,
// restarts (the device does not answer for 3 s) and comes back idle (0). A refused firmware gives 4 in
// 1201, the cause's number in 1202 and a line in the device log ROOT/tmp/tmp.firmwarelog/firmwarelogfile.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace FirmwareDevice
{
    public class ProgrammingDevice
    {
        private const int StartProgramming = 1200;
        private const int StatusProgramming = 1201;
        private const int StatusProcess = 1202;

        private const int NoFirmware = 1;
        private const int EmptyFile = 2;

        private readonly ConcurrentDictionary<(int Code, int SubCode), object> parameters = new ConcurrentDictionary<(int Code, int SubCode), object>();
        private readonly string root;
        private volatile bool restarting;

        public ProgrammingDevice(string address, string root)
        {
            this.Address = address;
            this.root = root;
            this.Define(StartProgramming, 0, (byte)0);
            this.Define(StatusProgramming, 0, (byte)0);
            this.Define(StatusProcess, 0, 0u);
        }

        public string Address { get; }

        /// <summary>Raised as the device goes down for its restart (true) and as it is back (false).</summary>
        public event Action<bool> Restarting;

        public void Define(int code, int subCode, object value) => this.parameters[(code, subCode)] = value;

        /// <summary>False while the device restarts; a refused connect takes as long as a network's would.</summary>
        public bool Connect()
        {
            if (this.restarting)
            {
                Thread.Sleep(100);
            }

            return !this.restarting;
        }

        public object Read(int code, int subCode)
        {
            this.Answer();
            return this.parameters.TryGetValue((code, subCode), out object value) ? value : throw new IOException($"{this.Address} has no parameter {code}/{subCode}");
        }

        public void Write(int code, int subCode, object value)
        {
            this.Answer();
            if (!this.parameters.ContainsKey((code, subCode)))
            {
                throw new IOException($"{this.Address} has no parameter {code}/{subCode}");
            }

            this.parameters[(code, subCode)] = value;
            int status = Convert.ToInt32(this.parameters[(StatusProgramming, 0)]);
            if (code == StartProgramming && Convert.ToInt32(value) != 0 && (status == 0 || status == 4))
            {
                this.parameters[(StatusProgramming, 0)] = (byte)1;
                new Thread(this.Program) { IsBackground = true }.Start();
            }
        }

        private void Answer()
        {
            if (this.restarting)
            {
                throw new IOException($"{this.Address} does not answer");
            }
        }

        private void Program()
        {
            string firmware = Path.Combine(this.root, "tmp", "tmp.firmware");
            string[] files = Directory.Exists(firmware) ? Directory.GetFiles(firmware, "*", SearchOption.AllDirectories) : new string[0];
            string empty = files.FirstOrDefault(file => new FileInfo(file).Length == 0);
            if (files.Length == 0 || empty != null)
            {
                string log = Path.Combine(this.root, "tmp", "tmp.firmwarelog");
                Directory.CreateDirectory(log);
                File.AppendAllText(Path.Combine(log, "firmwarelogfile"), empty == null
                    ? "Programming refused: no firmware in /tmp/tmp.firmware\n"
                    : $"Programming refused: {Path.GetFileName(empty)} is empty\n");
                this.parameters[(StatusProcess, 0)] = (uint)(empty == null ? NoFirmware : EmptyFile);
                this.parameters[(StatusProgramming, 0)] = (byte)4;
                return;
            }

            for (byte percent = 20; percent <= 100; percent += 20)
            {
                Thread.Sleep(300);
                this.parameters[(StatusProgramming, 0)] = percent;
            }

            // The device restarts with the new firmware and comes back idle.
            Thread.Sleep(1000);
            this.restarting = true;
            this.Restarting?.Invoke(true);
            this.parameters[(StartProgramming, 0)] = (byte)0;
            this.parameters[(StatusProgramming, 0)] = (byte)0;
            Thread.Sleep(3000);
            this.restarting = false;
            this.Restarting?.Invoke(false);
        }
    }
}
