/*
 * Drives the Ethernet NRT driver against a GCI TCP server on localhost. The tests cover
 * identification, single and block reads and writes, keep-alive, blacklisting of a stopped device,
 * and scan errors. Each test first writes the driver's XML configuration with Drivers.Configure,
 * then loads, initialises and connects the driver, and finally disconnects it and shuts it down.
 * LinkOf reaches into the driver's non-public link table by reflection, so tests can read a link's
 * DeviceInfo or change its Connected flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using GciDevice;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Xunit;

namespace Soltano.Tests
{
    public class EthernetDriverTests
    {
        private const string Config = "Soltano.Driver.Ethernet.xml";
        /// <summary>
        /// Timing attributes shared by all tests; each test appends the switches it needs, such as
        /// VerifyByMac and UseGciKeepAlive.
        /// </summary>
        private const string Timing = "TxTimeout=\"1000\" RxTimeout=\"1000\" RxTimeoutGCI=\"2000\" ConnectTimeout=\"2000\" DisconnectTimeout=\"500\" BlacklistCycle=\"300\" ScanTimeout=\"500\"";

        /// <summary>
        /// Builds a parameter for the connection with 1 as its second argument and the type cast to
        /// its ushort code.
        /// </summary>
        private static DrvParameter P(string connection, ushort index, byte subIndex, VTTypes type) => new DrvParameter(connection, 1, index, subIndex, (ushort)type);

        private static LinkCommon LinkOf(IDriver driver, string connection)
        {
            // Reads the non-public LinkManagement property declared on DriverCommon. The
            // dictionary lookup throws for a connection the driver holds no link for.
            var links = (IDictionary<string, ILinkCommon>)typeof(DriverCommon).GetProperty("LinkManagement", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver);
            return (LinkCommon)links[connection];
        }

        private static DeviceInfo DeviceInfoOf(IDriver driver, string connection) => LinkOf(driver, connection).DeviceInfo;

        [Fact]
        public void Device_IsIdentifiedReadWrittenKeptAlive_AndReconnectedFromItsProperties()
        {
            // Enables MAC verification and GCI keep-alive with a cycle of 1000, which the
            // keep-alive check further down relies on.
            Drivers.Configure(Config, $"{Timing} VerifyByMac=\"1\" UseGciKeepAlive=\"1\" GciKeepAliveCycle=\"1000\" ScanableTypes=\"E94\"");
            using (var server = GciTcpServer.Start(Drivers.DeviceFile, 0))
            {
                var device = server.Device;
                var connection = $"127.0.0.1:{server.Port}";
                var driver = Drivers.Load("Soltano.Driver.EthernetNrt");
                Assert.True(driver.Initialize().Success);
                Assert.True(driver.Connect(connection).Success);
                // Connect has already identified the device, so the link's DeviceInfo holds this
                // type and version without another read.
                Assert.Equal(0x94u, DeviceInfoOf(driver, connection).DeviceType);
                Assert.Equal(0x01020500u, DeviceInfoOf(driver, connection).Version);

                // Values come back in the CLR type of their VT type: INT16 -5 as a short, and
                // INT64 -4294967296, which is -(2^32) and so needs the upper 32 bits.
                Assert.Equal((short)-5, driver.ReadParameter(P(connection, 8192, 1, VTTypes.INT16)).Value);
                Assert.Equal(-4294967296L, driver.ReadParameter(P(connection, 8192, 5, VTTypes.INT64)).Value);
                Assert.Equal("axis-1", driver.ReadParameter(P(connection, 24376, 0, VTTypes.VISIBLE_STRING)).Value);
                Assert.True(driver.WriteParameter(new DrvWriteParameterRequest(P(connection, 8192, 3, VTTypes.UINT32), 123456u)).Success);
                Assert.True(driver.WriteParameter(new DrvWriteParameterRequest(P(connection, 24376, 0, VTTypes.VISIBLE_STRING), "axis-2")).Success);
                Assert.Equal("axis-2", driver.ReadParameter(P(connection, 24376, 0, VTTypes.VISIBLE_STRING)).Value);

                // The request counter is taken before the block calls. One block read plus one
                // block write must add exactly two requests, which shows each list goes out as a
                // single request.
                var requests = device.Requests;
                var block = driver.ReadParameters(new[] { P(connection, 8192, 1, VTTypes.INT16), P(connection, 8192, 2, VTTypes.UINT8), P(connection, 8192, 3, VTTypes.UINT32) });
                Assert.True(block.Success);
                Assert.Equal(new object[] { (short)-5, (byte)200, 123456u }, block.ReadResults.ConvertAll(r => r.Value));
                var writes = driver.WriteParameters(new[] { new DrvWriteParameterRequest(P(connection, 8192, 1, VTTypes.INT16), -7), new DrvWriteParameterRequest(P(connection, 8192, 2, VTTypes.UINT8), 9) });
                Assert.Equal(2, writes.WriteResults.FindAll(r => r.Success).Count);
                Assert.Equal(requests + 2, device.Requests);
                // The device stores -7 as INT16 in little-endian order: 0xFFF9 becomes F9 FF.
                Assert.Equal(new byte[] { 0xF9, 0xFF }, device.Value(8192, 1));

                requests = device.Requests;
                // With a keep-alive cycle of 1000 and 2.5 s without traffic, one to three requests
                // are accepted, which leaves room for timing jitter.
                Thread.Sleep(2500);
                Assert.InRange(device.Requests - requests, 1, 3);

                Assert.True(driver.Disconnect(connection).Success);
                requests = device.Requests;
                // Connect must not add a single request here; the following read of 9 shows the
                // link still works.
                Assert.True(driver.Connect(connection).Success);
                Assert.Equal(requests, device.Requests);
                Assert.Equal((byte)9, driver.ReadParameter(P(connection, 8192, 2, VTTypes.UINT8)).Value);
                Assert.True(driver.Disconnect(connection).Success);
                driver.Shutdown();
            }
        }

        [Fact]
        public void StoppedDevice_IsBlacklisted_AndBackOnceItRestarts()
        {
            Drivers.Configure(Config, $"{Timing} VerifyByMac=\"0\" UseGciKeepAlive=\"0\" ScanableTypes=\"E94\"");
            // The server is not in a using block because it is stopped midway and replaced on the
            // same port.
            var server = GciTcpServer.Start(Drivers.DeviceFile, 0);
            var connection = $"127.0.0.1:{server.Port}";
            var parameter = P(connection, 4096, 0, VTTypes.INT32);
            var driver = Drivers.Load("Soltano.Driver.EthernetNrt");
            Assert.True(driver.Initialize().Success);
            Assert.True(driver.Connect(connection).Success);
            Assert.Equal(1000, driver.ReadParameter(parameter).Value);

            server.Dispose();
            // Both reads after the stop fail with the same error code.
            Assert.Equal(0xDDE11011u, driver.ReadParameter(parameter).ErrorCode);
            Assert.Equal(0xDDE11011u, driver.ReadParameter(parameter).ErrorCode);

            // A new server takes over the same device object on the same port. The driver must
            // pick it up again on its own, so the loop polls every 100 ms for up to 10 s.
            using (new GciTcpServer(server.Device, server.Port))
            {
                var clock = Stopwatch.StartNew();
                while (driver.ReadParameter(parameter).Failed && clock.ElapsedMilliseconds < 10000)
                    Thread.Sleep(100);
                // The value 1000 that the device held before the stop is read again.
                Assert.Equal(1000, driver.ReadParameter(parameter).Value);
                Assert.True(driver.Disconnect(connection).Success);
            }
            driver.Shutdown();
        }

        [Fact]
        public void Read_OnALinkReportingItselfDisconnected_FailsInsteadOfGivingNoData()
        {
            Drivers.Configure(Config, $"{Timing} VerifyByMac=\"0\" UseGciKeepAlive=\"0\" ScanableTypes=\"E94\"");
            using (var server = GciTcpServer.Start(Drivers.DeviceFile, 0))
            {
                var connection = $"127.0.0.1:{server.Port}";
                var driver = Drivers.Load("Soltano.Driver.EthernetNrt");
                Assert.True(driver.Initialize().Success);
                Assert.True(driver.Connect(connection).Success);
                var link = LinkOf(driver, connection);
                // The flag is set to false on the link directly while the socket stays open, so
                // the link's own read must return this error code. The flag is restored before
                // Disconnect.
                link.Connected = false;
                Assert.Equal(0xDDE11008u, link.ReadParameter(P(connection, 4096, 0, VTTypes.INT32)).ErrorCode);
                link.Connected = true;
                Assert.True(driver.Disconnect(connection).Success);
                driver.Shutdown();
            }
        }

        [Fact]
        public void Scan_WithAConfigurationWithoutScanableTypes_ReportsTheMissingInterface()
        {
            // Only Timing is configured, with no ScanableTypes; scanning an interface that does
            // not exist must report this error code.
            Drivers.Configure(Config, Timing);
            var driver = Drivers.Load("Soltano.Driver.EthernetNrt");
            Assert.True(driver.Initialize().Success);
            Assert.Equal(3722514533u, driver.Scan("no-such-interface").ErrorCode);
            driver.Shutdown();
        }
    }
}
