using System.Collections.Generic;

namespace Soltano.Driver.Contracts
{
    /// <summary> One device found by an extended scan: its settings by name (MAC, IP, ...). </summary>
    public class DrvScanResultPerDevice
    {
        public Dictionary<string, string> Items { get; } = new Dictionary<string, string>();
    }
}
