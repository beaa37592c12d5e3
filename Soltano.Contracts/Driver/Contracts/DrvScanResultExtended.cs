using System.Collections.Generic;

namespace Soltano.Driver.Contracts
{
    /// <summary> The devices an extended scan found, each with its settings. </summary>
    public class DrvScanResultExtended : DriverResult
    {
        public List<DrvScanResultPerDevice> ScanResultsPerDevice { get; } = new List<DrvScanResultPerDevice>();

        public DrvScanResultExtended(uint errorCode) : base(errorCode) { }

        public DrvScanResultExtended(IEnumerable<DrvScanResultPerDevice> devices)
        {
            ScanResultsPerDevice.AddRange(devices);
        }
    }
}
