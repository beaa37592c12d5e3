using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>One code to read from or write to a device during a firmware transfer.</summary>
    public interface IRawCodeDescription
    {
        string ProductFamily { get; }

        int Code { get; }

        int SubCode { get; }

        ItemDataType DataType { get; }

        object Value { get; }

        /// <summary>True for a download (write), false for an upload (read).</summary>
        bool Direction { get; }

        CheckType CheckTypeReadResult { get; }

        bool WaitForResult { get; }

        bool Hide { get; }

        bool IsIndex { get; }

        CodeDescriptionTag CodeDescriptionTag { get; }
    }
}
