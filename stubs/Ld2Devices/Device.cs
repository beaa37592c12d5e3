// Stand-in for one device on the "EASY ADS EtherCAT" bus: its parameters (table parameters whose value a selector
// parameter picks, such as a logbook's entries, among them) and, optionally, its file system.
using System.Collections.Concurrent;
using System.Globalization;

namespace Ld2Devices;

public sealed class Device
{
    private readonly ConcurrentDictionary<(int Index, int SubIndex), object> parameters = new();
    private readonly ConcurrentDictionary<(int Index, int SubIndex), Table> tables = new();
    private readonly ConcurrentDictionary<(int Index, int SubIndex), (int Index, int SubIndex)> clears = new();
    private readonly ConcurrentDictionary<(int Index, int SubIndex), object> commands = new();

    public Device(string address) => Address = address;

    public string Address { get; }

    /// <summary>
    /// The device's file system; null when it has none.
    /// </summary>
    public DeviceFileSystem? Files { get; internal set; }

    internal void Add(int index, int subIndex, object value) => parameters[(index, subIndex)] = value;

    /// <summary>
    /// Adds a row to the table parameter (index, subIndex), which reads as the row its selector parameter numbers.
    /// </summary>
    internal void AddRow(int index, int subIndex, int selectorIndex, int selectorSubIndex, object row) =>
        tables.GetOrAdd((index, subIndex), _ => new Table((selectorIndex, selectorSubIndex), row)).Add(row);

    /// <summary>
    /// Writing a value other than 0 to the command parameter empties the table parameter.
    /// </summary>
    internal void AddClear(int commandIndex, int commandSubIndex, int index, int subIndex) =>
        clears[(commandIndex, commandSubIndex)] = (index, subIndex);

    /// <summary>
    /// Adds a command parameter: a value written to it is carried out at once, so it reads its idle value again.
    /// </summary>
    internal void AddCommand(int index, int subIndex, object idle) => parameters[(index, subIndex)] = commands[(index, subIndex)] = idle;

    /// <summary>
    /// The parameter's value, of the type it was given; KeyNotFoundException when the device has no such parameter.
    /// </summary>
    public object Read(int index, int subIndex) =>
        tables.TryGetValue((index, subIndex), out var table) ? table.Row(Convert.ToInt32(Read(table.Selector.Index, table.Selector.SubIndex), CultureInfo.InvariantCulture)) :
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
        if (clears.TryGetValue((index, subIndex), out var cleared) && Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0)
        {
            tables[cleared].Clear();
        }
    }

    /// <summary>
    /// Rows selected by number (e.g. logbook entries); a number past the last row reads as an empty row: zero bytes
    /// of the first row's length, an empty text or 0.
    /// </summary>
    private sealed class Table((int Index, int SubIndex) selector, object first)
    {
        private readonly List<object> rows = new();
        private readonly object empty = first is byte[] bytes ? new byte[bytes.Length] : first is string ? "" : Activator.CreateInstance(first.GetType())!;

        public (int Index, int SubIndex) Selector { get; } = selector;

        public void Add(object row)
        {
            lock (rows) rows.Add(row);
        }

        public void Clear()
        {
            lock (rows) rows.Clear();
        }

        public object Row(int number)
        {
            lock (rows) return number >= 0 && number < rows.Count ? rows[number] : empty;
        }
    }
}
