// Stand-in for the "Ethernet NRT" driver of the GDDrivers folder: the devices it reaches by address (each a
// device that programs its own firmware, stubs/FirmwareDevice), read from EthernetNrtDevices.txt beside
// this library whenever an unknown address is connected.
//
// Device file (one entry a line; blank lines and lines starting with '#' are skipped):
//   device ADDRESS ROOT           a device; ROOT is the folder that holds its file system (/tmp/... below it)
//   param CODE SUBCODE VALUE      a parameter of the device above; VALUE the rest of the line, kept as text
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using FirmwareDevice;
using Lanrovel.Adapters.Communication.GDD.Contracts;

namespace GddDriverEthernetNrt
{
    public class EthernetNrtDriver : IDriver
    {
        private readonly ConcurrentDictionary<string, ProgrammingDevice> devices = new ConcurrentDictionary<string, ProgrammingDevice>();

        public string Name => "Ethernet NRT";

        public bool Connect(string address)
        {
            if (!this.devices.ContainsKey(address))
            {
                this.Load();
            }

            return this.devices.TryGetValue(address, out ProgrammingDevice device) && device.Connect();
        }

        public void Disconnect(string address)
        {
        }

        public object Read(string address, int code, int subCode) => this.Find(address).Read(code, subCode);

        public void Write(string address, int code, int subCode, object value) => this.Find(address).Write(code, subCode, value);

        private ProgrammingDevice Find(string address) =>
            this.devices.TryGetValue(address, out ProgrammingDevice device) ? device : throw new IOException($"No device at {address}");

        private void Load()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(EthernetNrtDriver).Assembly.Location), "EthernetNrtDevices.txt");
            ProgrammingDevice device = null;
            foreach (string[] parts in File.ReadAllLines(file).Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                .Select(line => line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries)))
            {
                switch (parts[0])
                {
                    case "device":
                        device = this.devices.GetOrAdd(parts[1], address => new ProgrammingDevice(address, parts[2]));
                        break;
                    case "param":
                        device?.Define(int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture), parts[3]);
                        break;
                    default:
                        throw new FormatException($"{file}: unknown entry '{parts[0]}'");
                }
            }
        }
    }
}
