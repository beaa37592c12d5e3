// Stand-in for the "EASY ADS EtherCAT" bus of the LD2 server: the devices on it, read from a text file.
//
// Data file format (plain text, one entry a line; blank lines and lines starting with '#' are skipped):
//   device ADDRESS                    starts a device; ADDRESS is its bus address (no spaces, no '/')
//   param INDEX SUBINDEX TYPE VALUE   a parameter of the device above; INDEX and SUBINDEX decimal or 0x-hex;
//                                     TYPE a .NET type name: Byte SByte Int16 UInt16 Int32 UInt32 Int64 UInt64
//                                     Single Double Boolean String, or Byte[]; VALUE the rest of the line (numbers
//                                     decimal or 0x-hex, '.' as decimal point; Byte[] as hexadecimal digits)
//   dir PATH                          a directory of the device's file system ('/'-separated, absolute)
//   file PATH TEXT                    a file holding TEXT, the rest of the line ("\n" for a line break)
//   binfile PATH HEX                  a file holding the bytes HEX (hexadecimal digits)
//   table INDEX SUBINDEX SELINDEX SELSUBINDEX TYPE VALUE
//                                     a row of a table parameter: it reads as the row whose number (from 0) the
//                                     parameter SELINDEX:SELSUBINDEX holds, past the last row as zeros (e.g. a logbook)
//   clears INDEX SUBINDEX TINDEX TSUBINDEX
//                                     writing a value other than 0 to the parameter empties the table TINDEX:TSUBINDEX
//   command INDEX SUBINDEX TYPE       a command parameter: it reads 0, and 0 again once written (the device carries
//                                     the command out at once)
// A device with a dir, file or binfile line has a file system (1 MiB); writes change the devices in memory only.
using System.Globalization;

namespace Ld2Devices;

public sealed class DeviceBus
{
    public DeviceBus(IReadOnlyList<Device> devices) => Devices = devices;

    public IReadOnlyList<Device> Devices { get; }

    public Device? Find(string address) => Devices.FirstOrDefault(d => d.Address == address);

    public static DeviceBus Load(string path)
    {
        var devices = new List<Device>();
        var number = 0;
        foreach (var raw in File.ReadLines(path))
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            var parts = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            var device = parts[0] == "device" ? null : devices.LastOrDefault() ?? throw new FormatException($"{path}:{number}: '{parts[0]}' before any device");
            switch (parts[0])
            {
                case "device":
                    devices.Add(new Device(parts[1]));
                    break;
                case "param":
                    var type = Type.GetType("System." + parts[3], true)!;
                    device!.Add(ParseNumber(parts[1]), ParseNumber(parts[2]), ParseValue(parts[4], type));
                    break;
                case "dir":
                    (device!.Files ??= new DeviceFileSystem()).AddDirectory(parts[1]);
                    break;
                case "file":
                    var text = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "";
                    (device!.Files ??= new DeviceFileSystem()).Add(parts[1], System.Text.Encoding.UTF8.GetBytes(text.Replace("\\n", "\n")));
                    break;
                case "binfile":
                    (device!.Files ??= new DeviceFileSystem()).Add(parts[1], Convert.FromHexString(parts[2]));
                    break;
                case "table":
                    var row = line.Split(' ', 7, StringSplitOptions.RemoveEmptyEntries);
                    device!.AddRow(ParseNumber(row[1]), ParseNumber(row[2]), ParseNumber(row[3]), ParseNumber(row[4]), ParseValue(row[6], Type.GetType("System." + row[5], true)!));
                    break;
                case "clears":
                    device!.AddClear(ParseNumber(parts[1]), ParseNumber(parts[2]), ParseNumber(parts[3]), ParseNumber(parts[4]));
                    break;
                case "command":
                    device!.AddCommand(ParseNumber(parts[1]), ParseNumber(parts[2]), ParseValue("0", Type.GetType("System." + parts[3], true)!));
                    break;
                default:
                    throw new FormatException($"{path}:{number}: unknown entry '{parts[0]}'");
            }
        }
        return new DeviceBus(devices);
    }

    private static int ParseNumber(string text) => Convert.ToInt32(ParseValue(text, typeof(int)));

    private static object ParseValue(string text, Type type) =>
        type == typeof(byte[]) ? Convert.FromHexString(text) :
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && type != typeof(string)
            ? Convert.ChangeType(ulong.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}
