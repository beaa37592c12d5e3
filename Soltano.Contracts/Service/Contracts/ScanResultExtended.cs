using System;
using System.Collections.Generic;
using System.Linq;
using Soltano.Driver.Contracts;

namespace Soltano.Service.Contracts
{
    /// <summary> The devices an extended scan found, each with its settings by name (MAC, IP, ...). </summary>
    [Serializable]
    public class ScanResultExtended : ServerResult
    {
        public ScanResultExtended(Error error) : base(error) { }

        public ScanResultExtended(ServerResult result) : base(result) { }

        public ScanResultExtended(DrvScanResultExtended result) : base(result)
        {
            Entries = result.ScanResultsPerDevice.Select(device => device.Items).ToList();
        }

        public List<Dictionary<string, string>> Entries { get; } = new List<Dictionary<string, string>>();
    }
}
