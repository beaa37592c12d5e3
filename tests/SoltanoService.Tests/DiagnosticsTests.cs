/*
 * Checks that the service's List calls and ClientLog write their output to the service log, one
 * line per object, where the test reads it back. The test first builds a client, a channel, a
 * connection, a monitoring group and one entry in that group. It then enables the log's
 * NeopReleased level around the calls and matches each logged line by regex against the handles it
 * created.
 */
using System.Text.RegularExpressions;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void ListsAndClientLogWriteToTheServiceLog()
        {
            var service = TestService.Service;
            var client = TestService.Register("diagnostics");
            var channel = TestService.OpenChannel(client, TestService.SimulationDriver);
            var connection = TestService.OpenConnection(client, channel, "001");
            var group = service.CreateMonitoringGroup(new CreateMonitoringGroupRequest { HandleClient = client, RefreshTime = 1000 }).Handle;
            var parameter = new Parameter { HandleConnection = connection, Index = 0x5FFF, SubIndex = 1, DataType = 3 };
            var entry = service.AddMonitoringParameter(new AddMonitoringParameterRequest { HandleClient = client, HandleGroup = group, MonitoringParameter = parameter }).Handle;

            // the parameters of a group are listed on the most detailed level only
            TestService.Log.NeopReleased = true;
            // NeopReleased is reset in finally so that later tests sharing the log don't keep the
            // detailed level.
            try
            {
                service.ListDrivers();
                service.ListClients();
                service.ListChannels();
                service.ListConnections();
                service.ListMonitoringGroups();
                service.ListParametersInMonitoringGroup(new ListParametersInMonitoringGroupRequest { HandleClient = client, HandleGroup = group });
                service.ClientLog(new ClientLogRequest { HandleClient = client, Txt = "a line of the client" });
            }
            finally
            {
                TestService.Log.NeopReleased = false;
            }

            var log = TestService.LogText();
            // Regex.Escape makes any regex characters in the driver id match literally.
            Assert.Matches($@"Std ListDrivers \(None\): {Regex.Escape(TestService.SimulationDriver)}", log);
            Assert.Matches($@"Std ListClients \(None\): {client} diagnostics", log);
            // The parenthesised part of the channel line is matched with \w+, so any word is
            // accepted there.
            Assert.Matches($@"Std ListChannels \(\w+\): list {channel} SOLTANO\.Simulation {client} SOLTANO\.Simulation", log);
            Assert.Matches($@"Std ListConnections \(None\): {connection} 001 {client} {channel}", log);
            Assert.Matches($@"Std ListMonitoringGroups \(None\): list {group} {client} False", log);
            // This line appears only because NeopReleased was enabled, and it ties the entry
            // handle to the parameter's Id.
            Assert.Matches($@"Neop ListParametersInMonitoringGroup \(None\): list {group} {client} {entry} {parameter.Id}", log);
            // The client's text is logged under the CLIENT category with the WFC tag.
            Assert.Matches(@"CLIENT Client Client \(WFC\): a line of the client", log);
            Assert.True(service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
        }
    }
}
