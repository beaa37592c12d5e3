using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        [SkippableFact]
        public void Devices_AreScannedWithTheirSettings_AndGetTheIpConfigurationSet()
        {
            var id = Process.GetCurrentProcess().Id % 100000;
            string host = $"sdh{id}", device = $"sdd{id}";
            var made = new[]
            {
                $"netns add {host}", $"netns add {device}", $"link add {host} type veth peer name {device}",
                $"link set {host} netns {host}", $"link set {device} netns {device}",
                $"-n {host} addr add 10.231.0.1/24 dev {host}", $"-n {device} addr add 10.231.0.2/24 dev {device}",
                $"-n {host} link set {host} up", $"-n {device} link set {device} up", $"-n {device} link set lo up",
                $"-n {device} route add default via 10.231.0.1",
            }.All(Ip);
            try
            {
                Skip.IfNot(made, "network namespaces can't be made here (needs root and iproute2); the README shows the run");
                var programData = Path.Combine(TestLog.ProgramData, "esdcp-" + id);
                Directory.CreateDirectory(Path.Combine(programData, "LCommunication", "Communication", "Soltano"));
                File.WriteAllText(Path.Combine(programData, "LCommunication", "Communication", "Soltano", "Soltano.Driver.Ethernet.xml"),
                    "<Soltano><Config ScanTimeout=\"1000\" EsdcpConfigureTimeout=\"1000\" ScanableTypes=\"E94\" /></Soltano>");
                var stand = Start($"netns exec {device} mono {Path.Combine(Folder, "GciDevice.exe")} {Drivers.DeviceFile} 0 --esdcp");
                List<string> lines;
                try
                {
                    stand.StandardOutput.ReadLine();
                    var run = Start($"netns exec {host} mono {Path.Combine(Folder, "EthernetDiscovery.exe")} {host} 00-0A-3B-00-00-01 10.231.0.7 255.255.0.0 10.231.0.1 axis-7", programData);
                    lines = run.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToList();
                    run.WaitForExit();
                }
                finally
                {
                    stand.Kill();
                }

                Assert.Contains("Scan: 0x00000000 10.231.0.2", lines);
                Assert.Equal(new[]
                {
                    "Device: MacAddress=00-0A-3B-00-00-01 IpAddress=10.231.0.2 SubnetMask=255.255.255.0 DefaultGateway=10.231.0.1 Name=axis-1",
                    "Device: MacAddress=00-0A-3B-00-00-01 IpAddress=10.231.0.7 SubnetMask=255.255.0.0 DefaultGateway=10.231.0.1 Name=axis-7",
                }, lines.Where(l => l.StartsWith("Device: ")));
                Assert.Contains("ConfigureDevice: 0x00000000", lines);
            }
            finally
            {
                Ip($"netns del {host}");
                Ip($"netns del {device}");
            }
        }

        private static bool Ip(string arguments)
        {
            try
            {
                var ip = Start(arguments);
                ip.WaitForExit();
                return ip.ExitCode == 0;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        private static Process Start(string arguments, string programData = null)
        {
            var start = new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (programData != null)
                start.EnvironmentVariables["ProgramData"] = programData;
            return Process.Start(start);
        }
    }
}
