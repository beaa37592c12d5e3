/*
 * Drives CommunicationAdapterLd2 directly and through SystemManager's ICommunication against the
 * LD2 server the fixture starts. The tests use the fixture's device file: a servo with parameters
 * under 0x2000 and 0x2001 and a /param folder, and a controller. Most tests open a channel and a
 * servo connection, work on parameters, files or events, and close the channel. Closing the
 * channel stops the server, and the next open starts it again. Every test waits for that stop, so
 * the next test never finds a server still shutting down. Together they cover registry lookup,
 * channels and connections, item definitions and items, data types, change events, device files
 * and shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Xunit;
using static Ld2Adapter.Tests.Ld2ServerFixture;

namespace Ld2Adapter.Tests
{
    /// <summary>The jobs of the LD2 adapter against the LD2 server and its device stand-in.</summary>
    [Collection(Ld2ServerCollection.Name)]
    public class Ld2AdapterTests
    {
        /// <summary>
        /// Milliseconds to wait for an event to arrive through the blocking collections.
        /// </summary>
        private const int Timeout = 10000;
        /// <summary>
        /// One fixture for the whole collection: the server process, the registry setting and the
        /// environment it runs in.
        /// </summary>
        private readonly Ld2ServerFixture server;

        public Ld2AdapterTests(Ld2ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void TheChannelIsFoundThroughTheRegistryAndTheServerStartedAtItsAddress()
        {
            // Stops any running server so the open below has to start it from the registry's
            // program path.
            if (server.IsListening())
            {
                server.Stop();
            }

            var communication = SystemManager.GetService<ICommunication>();
            // The pool holds the one LD2 adapter the fixture registered, which offers exactly one
            // channel.
            IChannel channel = Assert.Single(SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels());
            Assert.Equal(("eec24e0f-4726-4215-8869-1c686ad3deae", "EASY ADS EtherCAT"), (channel.Id, channel.Name));

            // Opening the channel starts the server, which the next assertion sees listening.
            Assert.True(communication.Open(channel).ResultObject);

            Assert.True(server.IsListening());
            communication.Close(channel);
            Assert.False(channel.IsOpen);
            // Closing the last channel stops the server; waiting here keeps the next test from
            // racing its shutdown.
            server.WaitUntilStopped();
        }

        [Fact]
        public void NoChannelIsOfferedWhileTheRegistryNamesNoServerProgram()
        {
            // Points the registry at a name in the fixture folder where no program is written, so
            // the search offers nothing.
            server.SetServerPath(Path.Combine(server.Folder, "Ld2.Server"));
            try
            {
                Assert.Empty(new CommunicationAdapterLd2().SearchAvailableChannels());
            }
            finally
            {
                // Restored in finally so later tests still find the real server even if the
                // assertion fails.
                server.SetServerPath(Program);
            }
        }

        [Fact]
        public void ChannelsAndConnectionsOpenAndClose()
        {
            var adapter = new CommunicationAdapterLd2();
            IChannel channel = adapter.SearchAvailableChannels().Single();
            Assert.True(adapter.Open(channel).ResultObject);
            // ScanExtended yields one dictionary per device; the servo's entry carries its address
            // and its device type.
            Assert.Contains(adapter.ScanExtended(channel), device => Equals(device["Address"], Servo) && Equals(device["DeviceType"], "Servo drive"));
            // Connections are searched and created only after the channel has its default
            // credentials.
            channel.Credentials = channel.DefaultCredentials;

            var found = adapter.SearchAvailableConnections(channel).Cast<AdsLd2Connection>().ToList();
            var created = adapter.CreateMultiConnections(channel, new[] { Servo, Controller });
            var connections = created.ContextObject.Select(result => result.ResultObject).ToList();

            // Both devices of the device file are found, in the file's order: servo, then
            // controller.
            Assert.Equal(new[] { Servo, Controller }, found.Select(connection => connection.AccessPath));
            Assert.True(created.ResultObject);
            Assert.False(created.HasError);
            // Created with the channel's credentials, each is the server's connection to the device found.
            Assert.Equal(found.Select(connection => connection.ConnectionHandle), connections.Cast<AdsLd2Connection>().Select(connection => connection.ConnectionHandle));
            var opened = adapter.OpenMultiConnections(connections);
            Assert.True(opened.ResultObject && !opened.HasError);
            Assert.All(connections, connection => Assert.True(connection.IsOpen));
            adapter.CloseMultiConnections(connections);
            Assert.All(connections, connection => Assert.False(connection.IsOpen));
            Close(adapter, channel);
        }

        [Fact]
        public void ItemDefinitionsAndItemsAreReadAndWritten()
        {
            var (adapter, channel, connection) = OpenServo();
            var communication = SystemManager.GetService<ICommunication>();

            // Code 0x3FFF is index 0x5FFF - 0x3FFF = 0x2000.
            IItemDefinition byCode = communication.CreateItemDefinitionByCode(connection, 0x3FFF, 0, ItemDataType.Int).ResultObject;
            IItemDefinition byIndex = communication.CreateItemDefinitionByIndex(connection, 0x2001, 3, ItemDataType.UShort).ResultObject;
            // Index 0x3000 is in no device's parameters, so this definition stands for a parameter
            // the device lacks.
            IItemDefinition missing = adapter.CreateItemDefinitionByIndex(connection, 0x3000, 0, ItemDataType.Int, 0).ResultObject;

            // 1234 is the value the device file gives to 0x2000:0.
            Assert.Equal(1234, communication.Read(channel, byCode).ResultObject);
            Assert.True(communication.Write(channel, byIndex, 30).ResultObject);
            // Written as the int 30, it is read back in the definition's type, the ushort 30.
            Assert.Equal((ushort)30, communication.Read(channel, byIndex).ResultObject);
            // A value that does not convert to the definition's type is not written.
            Assert.ThrowsAny<Exception>(() => adapter.Write(channel, byIndex, "thirty"));
            // The failed write left the earlier value of 30 in place.
            Assert.Equal((ushort)30, communication.Read(channel, byIndex).ResultObject);
            Assert.All(adapter.Write(channel, new Dictionary<IItemDefinition, object> { [byCode] = 5, [byIndex] = 50 }), result => Assert.True(result.ResultObject));
            // Results come back in the order of the definitions passed in.
            Assert.Equal(new object[] { 5, (ushort)50 }, adapter.Read(channel, new[] { byCode, byIndex }).Select(result => result.ResultObject));
            // The device's error for a missing parameter (1, not found).
            Assert.Equal(1u, Assert.Single(adapter.Write(channel, new Dictionary<IItemDefinition, object> { [missing] = 1 })).ErrorObject);

            // Items wrap the same two definitions; reads and writes through items reach the same
            // parameters.
            var items = adapter.AddItems(channel, new[] { byCode, byIndex }).Select(result => result.ResultObject).ToList();
            Assert.True(adapter.Write(channel, items[0], 6).ResultObject);
            Assert.Equal(6, adapter.Read(channel, items[0]).ResultObject);
            Assert.All(adapter.Write(channel, new Dictionary<IItem, object> { [items[0]] = 7, [items[1]] = 70 }), result => Assert.True(result.ResultObject));
            Assert.Equal(new object[] { 7, (ushort)70 }, adapter.Read(channel, items).Select(result => result.ResultObject));
            Assert.True(adapter.RemoveItem(channel, items[0]).ResultObject);
            Assert.True(Assert.Single(adapter.RemoveItems(channel, new[] { items[1] })).ResultObject);
            // The server stops here and restarts on the reopen below.
            Close(adapter, channel);

            // A definition made while the channel is closed has no handle on the server; added
            // beside another, it is left out.
            IItemDefinition offline = adapter.CreateItemDefinitionByIndex(connection, 0x2001, 3, ItemDataType.UShort, 0).ResultObject;
            var (reopened, openChannel, openConnection) = OpenServo();
            IItemDefinition online = reopened.CreateItemDefinitionByIndex(openConnection, 0x2001, 3, ItemDataType.UShort, 0).ResultObject;
            // The added item that returns is not null, so the result left out is the one for the
            // offline definition.
            Assert.NotNull(Assert.Single(reopened.AddItems(openChannel, new[] { offline, online })).ResultObject);
            Close(reopened, openChannel);
        }

        [Fact]
        public void EachDataTypeIsWrittenAndReadAsItsValue()
        {
            var (adapter, channel, connection) = OpenServo();
            // A local time, so the UTC value read back differs from it wherever the zone is not
            // UTC.
            DateTime time = new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Local);
            // Case n goes to 0x2001:n, whose type in the device file matches; for example case 3
            // writes the int 60000 to the UInt16 parameter and reads back the ushort 60000.
            var cases = new (ItemDataType Type, object Written, object Read)[]
            {
                (ItemDataType.Byte, 200, (byte)200), (ItemDataType.SByte, -100, (sbyte)-100), (ItemDataType.Short, -3000, (short)-3000),
                (ItemDataType.UShort, 60000, (ushort)60000), (ItemDataType.Int, -70000, -70000), (ItemDataType.UInt, 4000000000u, 4000000000u),
                (ItemDataType.Long, -5000000000L, -5000000000L), (ItemDataType.ULong, ulong.MaxValue, ulong.MaxValue),
                // A float is read as a double; a date as the same time in UTC.
                (ItemDataType.Float, 0.5f, 0.5), (ItemDataType.Double, 0.25, 0.25), (ItemDataType.Char, 'B', 'B'), (ItemDataType.Bool, true, true),
                (ItemDataType.String, "new text", "new text"), (ItemDataType.DateTime, time, time.ToUniversalTime()),
            };

            for (int subIndex = 0; subIndex < cases.Length; subIndex++)
            {
                var definition = adapter.CreateItemDefinitionByIndex(connection, 0x2001, subIndex, cases[subIndex].Type, 0).ResultObject;
                Assert.True(adapter.Write(channel, definition, cases[subIndex].Written).ResultObject);
                // The type is paired with the value so a failed comparison names the case it
                // failed on.
                Assert.Equal((cases[subIndex].Type, cases[subIndex].Read), (cases[subIndex].Type, adapter.Read(channel, definition).ResultObject));
            }

            // An array travels as the bytes of its binary serialization, and is read as those bytes.
            var array = adapter.CreateItemDefinitionByIndex(connection, 0x2001, cases.Length, ItemDataType.ArrayOfByte, 0).ResultObject;
            Assert.True(adapter.Write(channel, array, new byte[] { 1, 2, 3 }).ResultObject);
            var bytes = (byte[])adapter.Read(channel, array).ResultObject;
            // The bytes read back deserialize to the array that was written.
            Assert.Equal(new byte[] { 1, 2, 3 }, new BinaryFormatter().Deserialize(new MemoryStream(bytes)));
            Close(adapter, channel);
        }

        [Fact]
        public void DataAndStateChangesReachTheEventsUntilSuspended()
        {
            var adapter = new CommunicationAdapterLd2();
            var states = new BlockingCollection<IChannel>();
            var values = new BlockingCollection<object>();
            adapter.ChannelStateChanged += (sender, e) => states.Add(e.Channel);
            // Each data-change result's value goes into the collection in the order it is
            // reported.
            adapter.OnDataChange += (sender, e) => Array.ForEach(e.Results.ToArray(), result => values.Add(result.ResultObject));
            IChannel channel = adapter.SearchAvailableChannels().Single();

            Assert.True(adapter.Open(channel).ResultObject);
            // Opening the channel raises ChannelStateChanged for that same channel before the
            // timeout.
            Assert.True(states.TryTake(out IChannel changed, Timeout));
            Assert.Same(channel, changed);
            Assert.True(channel.IsOperational);
            IConnection connection = adapter.CreateConnection(channel, Servo).ResultObject;
            adapter.Open(connection);
            var definition = adapter.CreateItemDefinitionByIndex(connection, 0x2000, 0, ItemDataType.Int, 0).ResultObject;
            // Adding the item makes its current value, 1234, arrive as a data change.
            adapter.AddItem(channel, definition);
            Assert.True(values.TryTake(out object value, Timeout));
            Assert.Equal(1234, value);
            adapter.SuspendDataChange();
            adapter.Write(channel, definition, 1);
            // While suspended, the write of 1 is not reported within three seconds.
            Assert.False(values.TryTake(out value, 3000));
            adapter.ResumeDataChange();
            // After the resume, the change held back during the suspension is reported.
            Assert.True(values.TryTake(out value, Timeout));
            Assert.Equal(1, value);
            Close(adapter, channel);
        }

        [Fact]
        public void DeviceFilesAreReadMeasuredFoundAndDeleted()
        {
            var (adapter, channel, connection) = OpenServo();
            IDeviceFileServicesAdapter files = adapter.GetDeviceFileServicesAdapter(connection);

            Assert.True(files.FileExists(connection, "/param/readme.txt").ResultObject);
            // "parameter set" is 9 + 1 + 3 = 13 bytes in UTF-8.
            Assert.Equal(13u, files.GetFileSize(connection, "/param/readme.txt").ResultObject);
            Assert.Equal("parameter set", Encoding.UTF8.GetString(files.ReadFile(connection, "/param/readme.txt", null).Result.ResultObject));
            // A missing file gives a result with an error, not an exception.
            Assert.True(files.ReadFile(connection, "/param/missing.txt", null).Result.HasError);
            Assert.False(files.DeleteFile(connection, "/param/readme.txt").HasError);
            // The delete succeeded, so the file no longer exists on the device.
            Assert.False(files.FileExists(connection, "/param/readme.txt").ResultObject);
            Close(adapter, channel);
        }

        [Fact]
        public void ShutDownClosesTheChannelsAndStopsTheServer()
        {
            var (adapter, channel, _) = OpenServo();

            // ShutDown closes the open channel itself, and closing it stops the server.
            adapter.ShutDown();

            Assert.False(channel.IsOpen);
            server.WaitUntilStopped();
        }

        /// <summary>
        /// A new adapter with its one channel open and an open connection to the servo; each step
        /// must succeed.
        /// </summary>
        private static (CommunicationAdapterLd2, IChannel, IConnection) OpenServo()
        {
            var adapter = new CommunicationAdapterLd2();
            IChannel channel = adapter.SearchAvailableChannels().Single();
            Assert.True(adapter.Open(channel).ResultObject);
            IConnection connection = adapter.CreateConnection(channel, Servo).ResultObject;
            Assert.True(adapter.Open(connection).ResultObject);
            return (adapter, channel, connection);
        }

        /// <summary>Closes the channel; the adapter then stops the server, which it starts again on the next open.</summary>
        private void Close(CommunicationAdapterLd2 adapter, IChannel channel)
        {
            // Closing the channel stops the server, so the wait below must see the port stop
            // listening before the next open.
            adapter.Close(channel);
            Assert.False(channel.IsOpen);
            server.WaitUntilStopped();
        }
    }
}
