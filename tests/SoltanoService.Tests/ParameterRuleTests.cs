/*
 * Tests how the service splits a ReadParameters reply that exceeds the receive buffer, and how it
 * reports unknown or foreign handles, using the test driver's dev1 connection. A reply with
 * DataOverrun set is followed by ReadParametersOverrunData calls until the flag clears. Each part
 * must fit MaxReceiveSize, values come in request order, and a further fetch after the last part
 * fails. For batches, errors are checked both on the whole reply and on each result.
 */
using System.Collections.Generic;
using System.Linq;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class ParameterRuleTests
    {
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        [Fact]
        public void ReplyLargerThanTheBufferIsSplitAndFetchedAsOverrunData()
        {
            var client = TestService.Register("split");
            var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestDriver.DriverId), "dev1");
            var parameters = Enumerable.Range(0, 20).Select(i => new Parameter { HandleConnection = connection, Index = 0x5000, SubIndex = (byte)i, DataType = 3 }).ToList();
            // Each of the twenty parameters is written its own subindex, so the reads can be
            // checked against 0 to 19 in order.
            var written = Service.WriteParameters(new WriteParametersRequest { HandleClient = client, ParameterValues = parameters.ToDictionary(p => p, p => (object)(int)p.SubIndex) });
            Assert.True(written.Success);
            Assert.Equal(20, written.WriteResults.Count);

            var reply = Service.ReadParameters(new ReadParametersRequest { HandleClient = client, Parameters = parameters });
            // Twenty values don't fit in one reply, so the very first reply already announces
            // overrun data.
            Assert.True(reply.DataOverrun);
            var values = new List<object>();
            while (true)
            {
                Assert.True(reply.Success);
                Assert.InRange(Service.GetMessageSize(reply), 1, TestService.MaxReceiveSize);
                values.AddRange(reply.ReadResults.Select(result => result.Value));
                // Each reply is added before the flag is checked, so the last part, the one with
                // DataOverrun cleared, is counted too.
                if (!reply.DataOverrun)
                    break;
                reply = Service.ReadParametersOverrunData(new ReadParametersOverrunDataRequest { HandleClient = client });
            }
            // Joined together, the parts give the values in request order.
            Assert.Equal(parameters.Select(p => (object)(int)p.SubIndex), values);
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
        }

        [Fact]
        public void OverrunDataEndsAfterTheLastPartAndRepliesKeepTheirResults()
        {
            var client = TestService.Register("overrun end");
            var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestDriver.DriverId), "dev1");
            var parameters = Enumerable.Range(0, 20).Select(i => new Parameter { HandleConnection = connection, Index = 0x5002, SubIndex = (byte)i, DataType = 3 }).ToList();
            var overrun = new ReadParametersOverrunDataRequest { HandleClient = client };

            var last = Service.ReadParameters(new ReadParametersRequest { HandleClient = client, Parameters = parameters });
            Assert.True(last.DataOverrun);
            while (last.DataOverrun)
                last = Service.ReadParametersOverrunData(overrun);
            var lastResults = last.ReadResults.ToList();
            // Once the last part has been fetched, no overrun data is left and another fetch fails
            // with this code.
            Assert.Equal(0xDDE10011u, Service.ReadParametersOverrunData(overrun).Error.ErrorCode);

            // A new read must leave alone the results already handed to the client in the last
            // reply.
            Service.ReadParameters(new ReadParametersRequest { HandleClient = client, Parameters = parameters.Take(1).ToList() });
            Assert.Equal(lastResults, last.ReadResults);
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
        }

        [Fact]
        public void UnknownHandlesGiveTheirErrors()
        {
            var owner = TestService.Register("owner");
            var other = TestService.Register("other");
            var connection = TestService.OpenConnection(owner, TestService.OpenChannel(owner, TestDriver.DriverId), "dev1");
            // Unknown points at connection 0xFFFF, which this test never opened; foreign points at
            // the owner's real connection.
            var unknown = new Parameter { HandleConnection = 0xFFFF, Index = 0x5001, DataType = 3 };
            var foreign = new Parameter { HandleConnection = connection, Index = 0x5001, DataType = 3 };

            // With client handle 0xFFFF the read fails with the client code, even though the
            // parameter itself is valid.
            Assert.Equal(0xDDE10001u, Service.ReadParameter(new ReadParameterRequest { HandleClient = 0xFFFF, Parameter = foreign }).Error.ErrorCode);
            Assert.Equal((uint)ServiceErrors.ConnectionInvalid, Service.ReadParameter(new ReadParameterRequest { HandleClient = owner, Parameter = unknown }).Error.ErrorCode);
            Assert.Equal((uint)ServiceErrors.ConnectionInvalid, Service.WriteParameter(new WriteParameterRequest { HandleClient = owner, Parameter = unknown, Value = 1 }).Error.ErrorCode);
            // A connection that belongs to another client is refused as ClientInvalid, not
            // ConnectionInvalid.
            Assert.Equal((uint)ServiceErrors.ClientInvalid, Service.ReadParameter(new ReadParameterRequest { HandleClient = other, Parameter = foreign }).Error.ErrorCode);

            // A batch whose only parameter fails reports the error both on the whole reply and on
            // its single result.
            var batch = Service.ReadParameters(new ReadParametersRequest { HandleClient = owner, Parameters = new List<Parameter> { unknown } });
            Assert.False(batch.Success);
            Assert.Equal((uint)ServiceErrors.ConnectionInvalid, batch.Error.ErrorCode);
            Assert.Equal((uint)ServiceErrors.ConnectionInvalid, batch.ReadResults.Single().Error.ErrorCode);
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = owner });
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = other });
        }
    }
}
