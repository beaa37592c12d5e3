/*
 * Tests the Soltano service through TestService's shared instance. It covers registering clients,
 * opening channels on the simulation, Ethernet and test drivers, opening and closing connections
 * singly and in batches, and an ESDCP scan and configure run across network namespaces. Opening
 * the same channel or connection twice returns the same handle, and a channel won't close while a
 * connection on it is open. Each test registers its own client and unregisters it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GciDevice;
using Soltano.Service.Contracts;
using Soltano.Tests;
using Xunit;

namespace SoltanoService.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// One service instance shared by all tests in the class.
        /// </summary>
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        [Fact]
        public void ChannelsAndConnectionsOnTheSimulationAndEthernetDrivers()
        {
            var client = TestService.Register("channels");
            var simulation = TestService.OpenChannel(client, TestService.SimulationDriver);
            // Opening the same driver's channel again returns the handle already held.
            Assert.Equal(simulation, TestService.OpenChannel(client, TestService.SimulationDriver));
            var scan = Service.Scan(new ScanRequest { HandleClient = client, HandleChannel = simulation });
            // The simulation driver offers the three connections 000, 001 and 002.
            Assert.Equal(new[] { "000", "001", "002" }, scan.AvailableConnections);
            var node = TestService.OpenConnection(client, simulation, "001");
            Assert.Equal(node, TestService.OpenConnection(client, simulation, "001"));
            // a channel closes once its connections are closed
            Assert.Equal(0xDDE00001u, Service.CloseChannel(new CloseChannelRequest { HandleClient = client, HandleChannel = simulation }).Error.ErrorCode);
            // Closing the connection first is what lets the channel close on the next line.
            Assert.True(Service.CloseConnection(new CloseConnectionRequest { HandleClient = client, HandleConnection = node }).Success);
            Assert.True(Service.CloseChannel(new CloseChannelRequest { HandleClient = client, HandleChannel = simulation }).Success);

            // Port 0 lets the device server pick its port, which is then read back from
            // device.Port. The using block stops the server at its end.
            using (var device = GciTcpServer.Start(TestService.DeviceFile, 0))
            {
                var ethernet = TestService.OpenChannel(client, TestService.EthernetDriver);
                var requests = new List<OpenConnectionRequest>
                {
                    new OpenConnectionRequest { HandleClient = client, HandleChannel = ethernet, IdConnection = $"127.0.0.1:{device.Port}" },
                    new OpenConnectionRequest { HandleClient = client, HandleChannel = ethernet, IdConnection = "127.0.0.1:1" },
                };
                var opened = Service.OpenConnections(new OpenConnectionsRequest { HandleClient = client, ConnRequests = requests });
                Assert.True(opened.Results[0].Success);
                Assert.False(opened.Results[1].Success);
                // Only the handle of the connection that opened is closed; the failed one has
                // nothing to close.
                var closed = Service.CloseConnections(new CloseConnectionRequests { HandleClient = client, HandleConnections = new List<uint> { opened.Results[0].Handle } });
                Assert.True(closed.Results.Single().Success);
                Assert.True(Service.CloseChannel(new CloseChannelRequest { HandleClient = client, HandleChannel = ethernet }).Success);
            }
            Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
        }

        [Fact]
        public void ADisconnectThatThrowsFailsItsCloseInABatch()
        {
            var client = TestService.Register("closing");
            var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestDriver.DriverId), "dev1");
            // A static flag on the test driver; it affects every test that uses that driver until
            // it is reset.
            TestDriver.DisconnectThrows = true;
            try
            {
                var closed = Service.CloseConnections(new CloseConnectionRequests { HandleClient = client, HandleConnections = new List<uint> { connection } });
                // The thrown disconnect shows up as a failed result in the batch, not as an
                // exception.
                Assert.False(closed.Results.Single().Success);
            }
            finally
            {
                // Reset in finally so a failed assertion can't leave the flag set.
                TestDriver.DisconnectThrows = false;
            }

            // The connection stays open after the failed batch close, and a single close succeeds
            // once the flag is reset.
            Assert.True(Service.CloseConnection(new CloseConnectionRequest { HandleClient = client, HandleConnection = connection }).Success);
            Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
        }

        /// <summary>
        /// ESDCP broadcasts, so the client example, which runs the service in its process, and the
        /// device stand-in run in two network namespaces of their own, joined by a veth pair.
        /// </summary>
        [SkippableFact]
        public void EthernetDevicesAreScannedAndConfigured()
        {
            // Skip is called inside the using block, so Dispose still tries to delete whatever
            // namespaces were made.
            using (var namespaces = new NetworkNamespaces("ss"))
            {
                Skip.IfNot(namespaces.Made, "network namespaces can't be made here (needs root and iproute2); the README shows the run");
                // A separate ProgramData folder is passed to the client process, so the Ethernet
                // configuration written here is the one it reads.
                var programData = Path.Combine(TestService.ProgramData, "esdcp");
                TestService.Configure("Soltano.Driver.Ethernet.xml", "ScanTimeout=\"1000\" EsdcpConfigureTimeout=\"1000\" ScanableTypes=\"E94\"", programData);
                // The client gets the driver, the interface name (namespaces.Host, which is also
                // the Host end of the veth pair), the MAC address, and the new IP, mask, gateway
                // and name.
                var lines = namespaces.RunWithDevice(TestService.DeviceFile, $"SoltanoServiceClient.exe {TestService.EthernetDriver} {namespaces.Host} 00-0A-3B-00-00-01 10.231.0.7 255.255.0.0 10.231.0.1 axis-7", programData);

                Assert.Contains("Scan: 0x00000000 10.231.0.2", lines);
                Assert.Contains("ConfigureDevice: 0x00000000", lines);
                Assert.Equal(new[]
                {
                    "Device: MacAddress=00-0A-3B-00-00-01 IpAddress=10.231.0.2 SubnetMask=255.255.255.0 DefaultGateway=10.231.0.1 Name=axis-1",
                    "Device: MacAddress=00-0A-3B-00-00-01 IpAddress=10.231.0.7 SubnetMask=255.255.0.0 DefaultGateway=10.231.0.1 Name=axis-7",
                }, lines.Where(l => l.StartsWith("Device: ")));
            }
        }
    }
}
