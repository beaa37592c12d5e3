using System.Collections.Generic;
using Soltano.Driver.Contracts;

namespace Soltano.Protocol.Esdcp
{
    /// <summary> The IP addresses of the devices a discover found. </summary>
    public class EsdcpScanResult : DriverResult
    {
        public List<string> IpAddresses { get; } = new List<string>();

        public EsdcpScanResult(uint errorCode) : base(errorCode) { }

        public EsdcpScanResult(List<string> ipAddresses)
        {
            IpAddresses.AddRange(ipAddresses);
        }
    }
}
