using System;
using System.Collections.Generic;
using System.Linq;
using Soltano.Driver.Contracts;
using Soltano.Driver.EthernetNrt;

namespace EthernetDiscovery
{
    /// <summary>
    /// Scans for devices by ESDCP broadcast through the Ethernet driver, as the service drives it, and
    /// sets a device's IP configuration. It broadcasts on every network interface given, so run it only
    /// where those are networks of test devices (README: between network namespaces).
    /// Usage: EthernetDiscovery [interface|all] [MAC IP MASK GATEWAY [NAME]]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IDriver driver = new DriverEthernetNrt();
            driver.InitLog();
            var result = driver.Initialize();
            Console.WriteLine($"Initialize: 0x{result.ErrorCode:X8}");
            if (result.Failed)
                return 1;
            var network = args.Length > 0 ? args[0] : "all";
            var scan = driver.Scan(network);
            Console.WriteLine($"Scan: 0x{scan.ErrorCode:X8} {string.Join(" ", scan.AvailableConnections)}");
            PrintDevices(driver.ScanExtended(network));
            if (args.Length >= 5)
            {
                var keys = new[] { "MacAddress", "IpAddress", "SubnetMask", "DefaultGateway", "Name" };
                var config = keys.Zip(args.Skip(1), (key, value) => new KeyValuePair<string, object>(key, value)).ToDictionary(p => p.Key, p => p.Value);
                Console.WriteLine($"ConfigureDevice: 0x{driver.ConfigureDevice(config).ErrorCode:X8}");
                PrintDevices(driver.ScanExtended(network));
            }
            driver.Shutdown();
            return 0;
        }

        private static void PrintDevices(DrvScanResultExtended devices)
        {
            Console.WriteLine($"ScanExtended: 0x{devices.ErrorCode:X8}");
            foreach (var device in devices.ScanResultsPerDevice)
                Console.WriteLine("Device: " + string.Join(" ", device.Items.Select(item => $"{item.Key}={item.Value}")));
        }
    }
}
