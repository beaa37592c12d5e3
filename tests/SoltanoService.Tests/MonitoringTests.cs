/*
 * Follows one monitoring group on the simulation driver through its whole lifecycle: create with a
 * refresh time, add entries, activate, collect updates, remove an entry, close. Updates are
 * refused while the group is inactive, and a closed group's handle is refused too, each with its
 * own error code. Updates arrive spread over several polls, so the test gathers handles with
 * Eventually until every entry has been seen.
 */
using System.Collections.Generic;
using System.Linq;
using Soltano.Driver.Contracts;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class MonitoringTests
    {
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        [Fact]
        public void GroupDeliversTheUpdatesOfItsEntries()
        {
            var client = TestService.Register("monitoring");
            var connection = TestService.OpenConnection(client, TestService.OpenChannel(client, TestService.SimulationDriver), "001");
            var group = Service.CreateMonitoringGroup(new CreateMonitoringGroupRequest { HandleClient = client, RefreshTime = 100 }).Handle;
            Assert.Equal(100u, Service.GetMonitoringGroupRefreshTime(new GetMonitoringGroupRefreshTimeRequest { HandleClient = client, HandleGroup = group }).RefreshTime);
            // simulated values of these parameters are random, so each read is an update
            var parameters = new List<Parameter>
            {
                new Parameter { HandleConnection = connection, Index = 1, DataType = (ushort)DataType.REAL64 },
                new Parameter { HandleConnection = connection, Index = 2, DataType = (ushort)DataType.REAL64 },
            };
            var added = Service.AddMonitoringParameters(new AddMonitoringParametersRequest { HandleClient = client, HandleGroup = group, MonitoringParameters = parameters });
            Assert.True(added.Success);
            var entries = added.Results.Select(result => result.Handle).ToList();
            var updates = new GetMonitoringUpdatesRequest { HandleClient = client, HandleGroup = group };
            // Before SetMonitoringGroupState activates the group, asking for updates fails with
            // this code.
            Assert.Equal(0xDDE00003u, Service.GetMonitoringUpdatesWithOverrun(updates).Error.ErrorCode);

            Assert.True(Service.SetMonitoringGroupState(new SetMonitoringGroupStateRequest { HandleClient = client, HandleGroup = group, IsActive = true }).Success);
            Assert.True(Service.GetMonitoringGroupState(new GetMonitoringGroupStateRequest { HandleClient = client, HandleGroup = group }).IsActive);
            var seen = new HashSet<uint>();
            Assert.True(TestService.Eventually(() =>
            {
                // One poll may carry only some of the entries, so handles are collected across
                // polls.
                seen.UnionWith(Service.GetMonitoringUpdatesWithOverrun(updates).MonitoringResults.Select(result => result.Handle));
                return seen.SetEquals(entries);
            }));

            Assert.True(Service.RemoveMonitoringParameter(new RemoveMonitoringParameterRequest { HandleClient = client, HandleGroup = group, HandleMonitoringParameter = entries[0] }).Success);
            List<MonitoringParameterResult> later = null;
            // The wait ends at the first non-empty list, which skips polls that fall between
            // samples.
            Assert.True(TestService.Eventually(() => (later = Service.GetMonitoringUpdates(updates).MonitoringResults).Count > 0));
            // After removal only the second entry's handle appears, possibly more than once, hence
            // Distinct.
            Assert.Equal(new[] { entries[1] }, later.Select(result => result.Handle).Distinct());
            // REAL64 values come back as double.
            Assert.IsType<double>(later.First().Value);

            Assert.True(Service.CloseMonitoringGroup(new CloseMonitoringGroupRequest { HandleClient = client, HandleGroup = group }).Success);
            // After CloseMonitoringGroup the handle is no longer known, which gives a different
            // code from the inactive case above.
            Assert.Equal(0xDDE10002u, Service.GetMonitoringUpdatesWithOverrun(updates).Error.ErrorCode);
            Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
        }
    }
}
