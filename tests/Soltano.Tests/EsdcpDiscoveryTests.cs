using System.IO;
using System.Linq;
using Xunit;

namespace Soltano.Tests
{
    /// <summary>
    /// ESDCP broadcasts, so the driver (the EthernetDiscovery example) and the device stand-in run in
    /// two network namespaces of their own, joined by a veth pair; no real interface is used.
    /// </summary>
    public class EsdcpDiscoveryTests
    {
        [SkippableFact]
        public void Devices_AreScannedWithTheirSettings_AndGetTheIpConfigurationSet()
        {
            using (var namespaces = new NetworkNamespaces("sd"))
            {
                // Where the namespaces can't be made, the test is reported as skipped rather than
                // failed.
                Skip.IfNot(namespaces.Made, "network namespaces can't be made here (needs root and iproute2); the README shows the run");
                // A program-data folder per namespace host holds the driver configuration. The run
                // reads this file, with 1000 as both the scan and the configure timeout and only
                // E94 as a scanable type.
                var programData = Path.Combine(TestLog.ProgramData, "esdcp-" + namespaces.Host);
                Directory.CreateDirectory(Path.Combine(programData, "LCommunication", "Communication", "Soltano"));
                File.WriteAllText(Path.Combine(programData, "LCommunication", "Communication", "Soltano", "Soltano.Driver.Ethernet.xml"),
                    "<Soltano><Config ScanTimeout=\"1000\" EsdcpConfigureTimeout=\"1000\" ScanableTypes=\"E94\" /></Soltano>");
                // The arguments are the interface, the MAC of the device to configure, and the new
                // address, mask, gateway and name.
                var lines = namespaces.RunWithDevice(Drivers.DeviceFile, $"EthernetDiscovery.exe {namespaces.Host} 00-0A-3B-00-00-01 10.231.0.7 255.255.0.0 10.231.0.1 axis-7", programData);

                Assert.Contains("Scan: 0x00000000 10.231.0.2", lines);
                Assert.Equal(new[]
                {
                    "Device: MacAddress=00-0A-3B-00-00-01 IpAddress=10.231.0.2 SubnetMask=255.255.255.0 DefaultGateway=10.231.0.1 Name=axis-1",
                    "Device: MacAddress=00-0A-3B-00-00-01 IpAddress=10.231.0.7 SubnetMask=255.255.0.0 DefaultGateway=10.231.0.1 Name=axis-7",
                }, lines.Where(l => l.StartsWith("Device: ")));
                Assert.Contains("ConfigureDevice: 0x00000000", lines);
            }
        }
    }
}
