/*
 * Uses the simulation adapter directly against its device list in Program/Simulation. The steps
 * follow the adapter's required order: find the single channel, open it, create and open a
 * connection, then define items and read and write them. The tests check the failures too: an
 * unknown connection, an unsupported data type, and a folder with no list, where the channel does
 * not open. ShutDown must close the channel and end the driver's blacklist thread.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lanrovel.Adapters.Communication.Simulation;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Soltano.Driver.Common;
using Xunit;

namespace MaintenanceTool.Tests
{
    [Collection(nameof(MaintenanceSystem))]
    public class SimulationAdapterTests
    {
        [Fact]
        public void TheDevicesOfTheListAreSimulated()
        {
            var adapter = new CommunicationAdapterSimulation { ConfigDirectory = new DirectoryInfo(Path.Combine(MaintenanceSystem.Folder, "Program", "Simulation")) };
            IChannel channel = adapter.SearchAvailableChannels().Single();
            Assert.False(adapter.Open(channel).HasError);
            // The connections come from the list in its order, sim-1 then sim-2.
            Assert.Equal(new[] { "sim-1", "sim-2" }, adapter.SearchAvailableConnections(channel).Cast<SimulationConnection>().Select(connection => connection.Id));

            IConnection drive = adapter.CreateConnection(channel, "sim-1").ResultObject;
            Assert.False(adapter.Open(drive).HasError);
            // Code 200, subindex 0, read as a string, gives the device type.
            IItemDefinition type = adapter.CreateItemDefinitionByCode(drive, 200, 0, ItemDataType.String, 0).ResultObject;
            Assert.Equal("E84AFGHC", adapter.Read(channel, type).ResultObject);
            Assert.False(adapter.Write(channel, type, "E84").HasError);

            // Creating a connection with an id missing from the list succeeds, but opening it
            // fails.
            Assert.True(adapter.Open(adapter.CreateConnection(channel, "elsewhere").ResultObject).HasError);
            // DateTime is refused when an item is defined by index.
            Assert.True(adapter.CreateItemDefinitionByIndex(drive, 0x2000, 0, ItemDataType.DateTime, 0).HasError);
            // The shut down closes the driver: its blacklist thread, a foreground thread, ends.
            var blacklist = (Thread)typeof(DriverCommon).GetProperty("BlacklistThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(((SimulationChannel)channel).Driver);
            adapter.ShutDown();
            Assert.False(channel.IsOpen);
            Assert.False(blacklist.IsAlive);
        }

        [Fact]
        public void WithoutItsListTheChannelDoesNotOpen()
        {
            // The folder is created empty, so the simulation list is missing.
            var adapter = new CommunicationAdapterSimulation { ConfigDirectory = Directory.CreateDirectory(Path.Combine(MaintenanceSystem.Folder, "Empty")) };
            IChannel channel = adapter.SearchAvailableChannels().Single();
            Assert.True(adapter.Open(channel).HasError);
            Assert.False(channel.IsOpen);
        }
    }
}
