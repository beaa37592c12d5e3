// Stand-in for one device on the "EASY ADS EtherCAT" bus: its parameters and, optionally, its file system.
using System.Collections.Concurrent;
using System.Globalization;

namespace Ld2Devices;

public sealed class Device
{
    private readonly ConcurrentDictionary<(int Index, int SubIndex), object> parameters = new();
    private readonly ConcurrentDictionary<(int Index, int SubIndex), object> commands = new();

    public Device(string address) => Address = address;

    public string Address { get; }

    /// <summary>
    /// The device's file system; null when it has none.
    /// </summary>
    public DeviceFileSystem? Files { get; internal set; }

    internal void Add(int index, int subIndex, object value) => parameters[(index, subIndex)] = value;

    /// <summary>
    /// Adds a command parameter: a value written to it is carried out at once, so it reads its idle value again.
    /// </summary>
    internal void AddCommand(int index, int subIndex, object idle) => parameters[(index, subIndex)] = commands[(index, subIndex)] = idle;

    /// <summary>
    /// The parameter's value, of the type it was given; KeyNotFoundException when the device has no such parameter.
    /// </summary>
    public object Read(int index, int subIndex) =>
        parameters.TryGetValue((index, subIndex), out var value) ? value : throw new KeyNotFoundException($"No parameter 0x{index:X4}:{subIndex} on {Address}");

    /// <summary>
    /// Stores the value converted to the parameter's type; throws when the parameter is missing or the value does not convert.
    /// </summary>
    public void Write(int index, int subIndex, object value)
    {
        var current = Read(index, subIndex);
        parameters[(index, subIndex)] = Convert.ChangeType(value, current.GetType(), CultureInfo.InvariantCulture);
        if (commands.TryGetValue((index, subIndex), out var idle))
        {
            parameters[(index, subIndex)] = idle;
        }
    }
}
