using System.Collections.Generic;
using System.Linq;
using GciDevice;
using Soltano.Driver.Contracts;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class ParameterTests
    {
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        [Fact]
        public void ParametersAreReadAndWrittenSingleAndAsABatch()
        {
            using (var device = GciTcpServer.Start(TestService.DeviceFile, 0))
            {
                var client = TestService.Register("parameters");
                var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestService.EthernetDriver), $"127.0.0.1:{device.Port}");
                Parameter P(ushort index, byte subIndex, VTTypes type) => new Parameter { HandleConnection = connection, Index = index, SubIndex = subIndex, DataType = (ushort)type };

                var name = P(24376, 0, VTTypes.VISIBLE_STRING);
                Assert.Equal("axis-1", Service.ReadParameter(new ReadParameterRequest { HandleClient = client, Parameter = name }).Value);
                Assert.True(Service.WriteParameter(new WriteParameterRequest { HandleClient = client, Parameter = name, Value = "axis-2" }).Success);
                Assert.Equal("axis-2", Service.ReadParameter(new ReadParameterRequest { HandleClient = client, Parameter = name }).Value);

                var values = new Dictionary<Parameter, object> { [P(8192, 1, VTTypes.INT16)] = -7, [P(8192, 3, VTTypes.UINT32)] = 123456u };
                var written = Service.WriteParameters(new WriteParametersRequest { HandleClient = client, ParameterValues = values });
                Assert.True(written.Success);
                Assert.All(written.WriteResults, result => Assert.True(result.Success));
                var read = Service.ReadParameters(new ReadParametersRequest { HandleClient = client, Parameters = values.Keys.Concat(new[] { P(8192, 2, VTTypes.UINT8) }).ToList() });
                Assert.True(read.Success);
                Assert.False(read.DataOverrun);
                Assert.Equal(new object[] { (short)-7, 123456u, (byte)200 }, read.ReadResults.Select(result => result.Value));
                Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
            }
        }
    }
}
