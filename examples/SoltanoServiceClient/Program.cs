using System;
using System.Collections.Generic;
using System.Linq;
using Soltano.Logger;
using Soltano.Service.Contracts;

namespace SoltanoServiceClient
{
    /// <summary>
    /// A client of the Soltano service. Mono has no named-pipe WCF client, so it starts the service in
    /// its own process, as the service's start does, and calls the service object. It opens a channel
    /// on a driver, scans and, given a device's MAC and an IP configuration, configures that device.
    /// The Ethernet driver scans by ESDCP broadcast on the interfaces named (README: between network
    /// namespaces). Usage: SoltanoServiceClient DRIVER-ID SCAN-CONFIG [MAC IP MASK GATEWAY [NAME]]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var service = Soltano.Service.Host.Program.Start(new Logging("SoltanoServiceClient"));
            var client = service.RegisterClient(new RegisterClientRequest { ClientId = "SoltanoServiceClient", TimeoutLifetime = 60000 }).Handle;
            Console.WriteLine("Drivers: " + string.Join(" ", service.GetAvailableDrivers(new GetAvailableDriversRequest { HandleClient = client }).AvailableDrivers));
            var channel = service.OpenChannel(new OpenChannelRequest { HandleClient = client, IdDriver = args[0] });
            Console.WriteLine($"OpenChannel: 0x{channel.Error.ErrorCode:X8}");
            if (channel.Success)
            {
                var scan = service.Scan(new ScanRequest { HandleClient = client, HandleChannel = channel.Handle, ConfigData = args[1] });
                Console.WriteLine($"Scan: 0x{scan.Error.ErrorCode:X8} {string.Join(" ", scan.AvailableConnections)}");
                PrintDevices(service, client, channel.Handle, args[1]);
                if (args.Length >= 6)
                {
                    var keys = new[] { "MacAddress", "IpAddress", "SubnetMask", "DefaultGateway", "Name" };
                    var config = keys.Zip(args.Skip(2), (key, value) => new KeyValuePair<string, object>(key, value)).ToDictionary(p => p.Key, p => p.Value);
                    var configured = service.ConfigureDevice(new ConfigureDeviceRequest { HandleClient = client, HandleChannel = channel.Handle, ConfigData = config });
                    Console.WriteLine($"ConfigureDevice: 0x{configured.Error.ErrorCode:X8}");
                    PrintDevices(service, client, channel.Handle, args[1]);
                }
            }
            service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
            service.OnStop();
            return channel.Success ? 0 : 1;
        }

        private static void PrintDevices(ISoltanoService service, uint client, uint channel, string network)
        {
            var devices = service.ScanExtended(new ScanRequest { HandleClient = client, HandleChannel = channel, ConfigData = network });
            Console.WriteLine($"ScanExtended: 0x{devices.Error.ErrorCode:X8}");
            foreach (var device in devices.Entries)
                Console.WriteLine("Device: " + string.Join(" ", device.Select(item => $"{item.Key}={item.Value}")));
        }
    }
}
