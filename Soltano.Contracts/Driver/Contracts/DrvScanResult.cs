/*
 * Holds the connection strings a driver's scan found, or an error; the list is never null and
 * stays empty when built from a code or another result.
 */
using System.Collections.Generic;

namespace Soltano.Driver.Contracts
{
    /// <summary> The connections a driver's scan found. </summary>
    public class DrvScanResult : DriverResult
    {
        public List<string> AvailableConnections { get; } = new List<string>();

        public DrvScanResult(uint errorCode) : base(errorCode) { }

        public DrvScanResult(DriverResult result) : base(result) { }

        public DrvScanResult(IEnumerable<string> connections)
        {
            AvailableConnections.AddRange(connections);
        }
    }
}
