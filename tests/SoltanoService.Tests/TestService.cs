using System;
using System.IO;
using System.Threading;
using Soltano.Logger;
using Soltano.Service.Contracts;
using Soltano.Service.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltanoService.Tests
{
    /// <summary>
    /// The service as the start joins it, its WCF host opened and closed again, under a temporary
    /// ProgramData whose Soltano.Service.xml sets a small reply size and a deadband of 10 %. WCF
    /// dispatches one call at a time on this one object, so the tests run one after another.
    /// </summary>
    internal static class TestService
    {
        internal const uint DeadBandPerMill = 100;
        internal const int MaxReceiveSize = 4096;
        internal static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "soltano-service-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly Logging Log;
        internal static readonly ISoltanoServiceInterface Service;

        internal const string SimulationDriver = "{9C4DFAE0-AD00-48DE-8CAD-741CD7D8ED21}";
        internal const string EthernetDriver = "{4E5C5AE5-363F-48A2-8EBB-C0B12BE286BA}";
        internal const string UsbDriver = "{BEFE7F49-8639-4348-9156-5BD41CA3ED25}";

        static TestService()
        {
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            Configure("Soltano.Service.xml", $"MaxReceiveSize=\"{MaxReceiveSize}\" DeadBandPerMill=\"{DeadBandPerMill}\"");
            // three simulated nodes 000, 001, 002; the Ethernet driver's device is the GCI device stand-in
            Configure("Soltano.Driver.Simulation.xml", "ConfigByFile=\"0\" NodeCnt=\"3\" Simulate8400=\"1\" Simulate9400=\"1\" TypeByRandom=\"0\" ReadDelayPerAccess=\"0\" ReadDelayPerParam=\"0\"");
            Configure("Soltano.Driver.Ethernet.xml", "ConnectTimeout=\"2000\" TxTimeout=\"5000\" VerifyByMac=\"0\" UseGciKeepAlive=\"0\" ScanableTypes=\"E94\" ScanTimeout=\"1000\" EsdcpConfigureTimeout=\"1000\"");
            Log = new Logging("SoltanoService.Tests");
            var service = Program.Start(Log);
            // the tests call the service directly; its WCF host is closed at once, so the listener
            // callbacks the close sets off run now: Mono can crash if they run as it unloads the tests
            service.OnStop();
            Service = service;
        }

        /// <summary> writes %ProgramData%/LCommunication/Communication/Soltano/xmlName with the items (name="value" ...) </summary>
        internal static void Configure(string xmlName, string items, string programData = null)
        {
            var folder = Path.Combine(programData ?? ProgramData, "LCommunication", "Communication", "Soltano");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, xmlName), $"<Soltano><Config {items} /></Soltano>");
        }

        /// <summary> the parameter file of the GCI device stand-in </summary>
        internal static string DeviceFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.txt");

        internal static uint Register(string clientId, uint timeoutLifetime = 60000)
        {
            var result = Service.RegisterClient(new RegisterClientRequest { ClientId = clientId, TimeoutLifetime = timeoutLifetime });
            Assert.True(result.Success);
            return result.Handle;
        }

        internal static uint OpenChannel(uint client, string driverId)
        {
            var result = Service.OpenChannel(new OpenChannelRequest { HandleClient = client, IdDriver = driverId });
            Assert.True(result.Success, $"open channel {driverId}: {result.Error.ErrorCode:X}");
            return result.Handle;
        }

        internal static uint OpenConnection(uint client, uint channel, string connection)
        {
            var result = Service.OpenConnection(new OpenConnectionRequest { HandleClient = client, HandleChannel = channel, IdConnection = connection });
            Assert.True(result.Success, $"open connection {connection}: {result.Error.ErrorCode:X}");
            return result.Handle;
        }

        /// <summary> the log's text so far, read while the service goes on writing </summary>
        internal static string LogText()
        {
            using (var stream = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary> waits up to timeoutMs for condition </summary>
        internal static bool Eventually(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
