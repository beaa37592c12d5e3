/*
 * Tests the service's monitoring rules with the test driver, whose values the test sets directly
 * through TestDriver.Values, keyed by parameter id. It covers the deadband that holds back small
 * changes, the forced refresh after 5 s, and how updates too large for the receive buffer are
 * handed out in parts as overrun data. Each test builds an active 50 ms group with ActiveGroup and
 * lets it sample. It then polls GetMonitoringUpdatesWithOverrun, and calls
 * GetMonitoringUpdatesOverrunDataWithOverrun while DataOverrun is set, each time stating how many
 * items it already holds.
 */
using System;
using System.Linq;
using System.Threading;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class MonitoringRuleTests
    {
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        /// <summary> a client with an active group refreshed every 50 ms on the test driver's device </summary>
        private static (uint client, uint connection, uint group) ActiveGroup(string name)
        {
            var client = TestService.Register(name);
            var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestDriver.DriverId), "dev1");
            // A 50 ms refresh keeps the waits in these tests short.
            var group = Service.CreateMonitoringGroup(new CreateMonitoringGroupRequest { HandleClient = client, RefreshTime = 50 }).Handle;
            Assert.True(Service.SetMonitoringGroupState(new SetMonitoringGroupStateRequest { HandleClient = client, HandleGroup = group, IsActive = true }).Success);
            return (client, connection, group);
        }

        private static MonitoringResultWithOverrun Updates(uint client, uint group)
            => Service.GetMonitoringUpdatesWithOverrun(new GetMonitoringUpdatesRequest { HandleClient = client, HandleGroup = group });

        /// <summary>
        /// Polls until an update call succeeds within timeoutMs, then returns the value of its
        /// single result. The lambda stores each reply so the last one can be read after Eventually
        /// returns.
        /// </summary>
        private static object NextValue(uint client, uint group, int timeoutMs)
        {
            MonitoringResultWithOverrun reply = null;
            Assert.True(TestService.Eventually(() => (reply = Updates(client, group)).Success, timeoutMs));
            return reply.MonitoringResults.Single().Value;
        }

        [Fact]
        public void DeadbandHoldsBackSmallChangesUntilTheForcedRefresh()
        {
            var (client, connection, group) = ActiveGroup("deadband");
            var parameter = new Parameter { HandleConnection = connection, Index = 0x5100, DataType = 5 };
            TestDriver.Values[parameter.Id] = 100.0;
            Service.AddMonitoringParameter(new AddMonitoringParameterRequest { HandleClient = client, HandleGroup = group, MonitoringParameter = parameter });
            // The first sampled value comes through as an update.
            Assert.Equal(100.0, NextValue(client, group, 2000));

            // the deadband of Soltano.Service.xml is 10 % of the last value
            TestDriver.Values[parameter.Id] = 105.0;
            Thread.Sleep(1000);
            // 105 lies within 10 % of 100, that is between 90 and 110, so after a second of
            // sampling there is still no update and the call fails with this code.
            Assert.Equal(0xDDE00002u, Updates(client, group).Error.ErrorCode);
            TestDriver.Values[parameter.Id] = 111.0;
            // 111 is more than 10 away from 100, so it is passed on and becomes the new reference
            // value.
            Assert.Equal(111.0, NextValue(client, group, 2000));

            // within the deadband, a value is refreshed 5 s after the last one
            var stored = DateTime.Now;
            TestDriver.Values[parameter.Id] = 112.0;
            // 112 differs from 111 by 1, well inside the 11.1 band, so it can only arrive through
            // the forced refresh. The 8000 ms wait allows for that, and the elapsed-time check
            // confirms it did not arrive before about 5 s.
            Assert.Equal(112.0, NextValue(client, group, 8000));
            Assert.True(DateTime.Now - stored > TimeSpan.FromSeconds(4.5));
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
        }

        [Fact]
        public void UpdatesLargerThanTheBufferComeAsOverrunData()
        {
            var (client, connection, group) = ActiveGroup("overrun");
            // Twenty parameters on one index, with subindexes 0 to 19, each valued at its own
            // subindex, give an update too large for a single reply.
            var parameters = Enumerable.Range(0, 20).Select(i => new Parameter { HandleConnection = connection, Index = 0x5200, SubIndex = (byte)i, DataType = 3 }).ToList();
            parameters.ForEach(p => TestDriver.Values[p.Id] = (int)p.SubIndex);
            var added = Service.AddMonitoringParameters(new AddMonitoringParametersRequest { HandleClient = client, HandleGroup = group, MonitoringParameters = parameters });
            Assert.True(added.Success);
            // Half a second lets the group sample every entry before the first fetch.
            Thread.Sleep(500);

            MonitoringResultWithOverrun reply = null;
            Assert.True(TestService.Eventually(() => (reply = Updates(client, group)).Success));
            Assert.True(reply.DataOverrun);
            var received = reply.MonitoringResults.Select(result => result.Handle).ToList();
            // the client must give the count of the items it has received
            var request = new GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt { HandleClient = client, HandleGroup = group, PreRxItemsCnt = (uint)received.Count + 1 };
            Assert.Equal(0xDDE10020u, Service.GetMonitoringUpdatesOverrunDataWithOverrun(request).Error.ErrorCode);
            // Before every fetch, PreRxItemsCnt is set to the total received so far. Each part
            // must be non-empty and fit the receive buffer.
            while (reply.DataOverrun)
            {
                request.PreRxItemsCnt = (uint)received.Count;
                reply = Service.GetMonitoringUpdatesOverrunDataWithOverrun(request);
                Assert.True(reply.Success);
                Assert.InRange(Service.GetMessageSize(reply), 1, TestService.MaxReceiveSize);
                received.AddRange(reply.MonitoringResults.Select(result => result.Handle));
            }
            // All the parts together hold each added handle exactly once, in any order.
            Assert.Equal(added.Results.Select(result => result.Handle).OrderBy(h => h), received.OrderBy(h => h));
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
        }

        [Fact]
        public void AnUpdateLargerThanTheBufferDoesNotHoldBackTheOverrunData()
        {
            var (client, connection, group) = ActiveGroup("oversized");
            var large = new Parameter { HandleConnection = connection, Index = 0x5300, DataType = 8 };
            var small = new Parameter { HandleConnection = connection, Index = 0x5301, DataType = 3 };
            // This string is twice MaxReceiveSize, so its update can never fit in one reply.
            TestDriver.Values[large.Id] = new string('x', 2 * TestService.MaxReceiveSize);
            TestDriver.Values[small.Id] = 7;
            Assert.True(Service.AddMonitoringParameters(new AddMonitoringParametersRequest { HandleClient = client, HandleGroup = group, MonitoringParameters = new[] { large, small }.ToList() }).Success);
            Thread.Sleep(500);

            MonitoringResultWithOverrun reply = null;
            // The first reply may carry results or only announce overrun, so either one ends the
            // wait.
            Assert.True(TestService.Eventually(() => (reply = Updates(client, group)).MonitoringResults.Count > 0 || reply.DataOverrun));
            var received = reply.MonitoringResults.ToList();
            var request = new GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt { HandleClient = client, HandleGroup = group };
            // Capping the loop at ten fetches means an overrun flag that never clears fails the
            // assert below instead of looping forever.
            for (var i = 0; reply.DataOverrun && i < 10; i++)
            {
                request.PreRxItemsCnt = (uint)received.Count;
                reply = Service.GetMonitoringUpdatesOverrunDataWithOverrun(request);
                received.AddRange(reply.MonitoringResults);
            }
            Assert.False(reply.DataOverrun);
            // Only the small entry is delivered, and the overrun sequence still ends even though
            // the oversized entry never fits.
            Assert.Equal(7, received.Single().Value);
            Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
        }
    }
}
