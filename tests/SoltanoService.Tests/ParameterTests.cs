/*
 * Checks that parameter values written through the shared service reach a simulated TCP device and
 * read back with the right types, both one at a time and in batches. Each test starts its own
 * device server, registers a client and uses Connect to get a factory for Parameter descriptors
 * bound to that client's connection. It then writes, reads and compares both the service results
 * and the device's raw memory, and finally unregisters the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GciDevice;
using Soltano.Driver.Contracts;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class ParameterTests
    {
        /// <summary>
        /// One service instance is shared by every test, so each test registers its own client to
        /// keep its handles apart.
        /// </summary>
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        /// <summary> opens the client's connection to the device and gives the maker of its parameters </summary>
        private static Func<ushort, byte, VTTypes, Parameter> Connect(GciTcpServer device, uint client)
        {
            // The address points at loopback on the port the started device reports, over an
            // Ethernet channel opened for this client.
            var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestService.EthernetDriver), $"127.0.0.1:{device.Port}");
            // The returned lambda captures the connection, so every Parameter it builds targets
            // the same device.
            return (index, subIndex, type) => new Parameter { HandleConnection = connection, Index = index, SubIndex = subIndex, DataType = (ushort)type };
        }

        [Fact]
        public void ParametersAreReadAndWrittenSingleAndAsABatch()
        {
            // Disposing the server at the end of the block stops the device even when an assertion
            // fails.
            using (var device = GciTcpServer.Start(TestService.DeviceFile, 0))
            {
                var client = TestService.Register("parameters");
                var P = Connect(device, client);

                var name = P(24376, 0, VTTypes.VISIBLE_STRING);
                // The device file must start this parameter at "axis-1" for the first read to
                // pass.
                Assert.Equal("axis-1", Service.ReadParameter(new ReadParameterRequest { HandleClient = client, Parameter = name }).Value);
                Assert.True(Service.WriteParameter(new WriteParameterRequest { HandleClient = client, Parameter = name, Value = "axis-2" }).Success);
                Assert.Equal("axis-2", Service.ReadParameter(new ReadParameterRequest { HandleClient = client, Parameter = name }).Value);

                var values = new Dictionary<Parameter, object> { [P(8192, 1, VTTypes.INT16)] = -7, [P(8192, 3, VTTypes.UINT32)] = 123456u };
                var written = Service.WriteParameters(new WriteParametersRequest { HandleClient = client, ParameterValues = values });
                Assert.True(written.Success);
                Assert.All(written.WriteResults, result => Assert.True(result.Success));
                // One parameter that was never written is appended, so the batch mixes written
                // values with one the device already held.
                var read = Service.ReadParameters(new ReadParametersRequest { HandleClient = client, Parameters = values.Keys.Concat(new[] { P(8192, 2, VTTypes.UINT8) }).ToList() });
                Assert.True(read.Success);
                Assert.False(read.DataOverrun);
                // Results must follow the request order and carry the CLR type of each DataType,
                // so the int -7 comes back as short -7.
                Assert.Equal(new object[] { (short)-7, 123456u, (byte)200 }, read.ReadResults.Select(result => result.Value));
                Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
            }
        }

        [Fact]
        public void ListOfNumbersAndAStringIsWrittenAndReadBack()
        {
            using (var device = GciTcpServer.Start(TestService.DeviceFile, 0))
            {
                var client = TestService.Register("mixed list");
                var P = Connect(device, client);

                // the integers of up to 4 bytes go by block access, the string, FLOAT32 and INT64 one at a time
                var values = new Dictionary<Parameter, object>
                {
                    [P(8192, 1, VTTypes.INT16)] = (short)-9, [P(8192, 2, VTTypes.UINT8)] = (byte)7, [P(24376, 0, VTTypes.VISIBLE_STRING)] = "axis-3",
                    [P(8192, 3, VTTypes.UINT32)] = 42u, [P(4096, 0, VTTypes.INT32)] = 2000, [P(8192, 4, VTTypes.FLOAT32)] = 2.5f, [P(8192, 5, VTTypes.INT64)] = -3L,
                };
                var written = Service.WriteParameters(new WriteParametersRequest { HandleClient = client, ParameterValues = values });
                Assert.True(written.Success);
                // Every entry must succeed, including the string, FLOAT32 and INT64 ones.
                Assert.Equal(values.Count, written.WriteResults.Count(result => result.Success));
                // The device's stored bytes are read directly, bypassing the service, to confirm
                // the writes really landed.
                Assert.Equal("axis-3", Encoding.ASCII.GetString(device.Device.Value(24376, 0)));
                Assert.Equal(BitConverter.GetBytes(2000), device.Device.Value(4096, 0));

                var read = Service.ReadParameters(new ReadParametersRequest { HandleClient = client, Parameters = values.Keys.ToList() });
                Assert.True(read.Success);
                // Dictionary equality also compares value types, so each value must come back as
                // the exact type it was written with.
                Assert.Equal(values, read.ReadResults.ToDictionary(result => result.Parameter, result => result.Value));
                Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
            }
        }
    }
}
