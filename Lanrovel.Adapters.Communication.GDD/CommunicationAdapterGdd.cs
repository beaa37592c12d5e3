/*
 * Offers drivers loaded from a folder's assemblies as channels and lets a device address become a
 * connection on such a channel. Opening a channel only sets a flag; opening a connection calls the
 * driver's Connect, and closing a channel first closes and removes all of its connections. Reads
 * and writes go straight to the driver of the definition's connection, after checking that the
 * connection is open, and conversion or I/O failures come back as error results. Items,
 * monitoring, scans, device configuration and files are refused or empty, so OnDataChange is never
 * raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lanrovel.Adapters.Communication.GDD.Contracts;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Implementations.Communication;

namespace Lanrovel.Adapters.Communication.GDD
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> over the drivers of a folder: a channel for
    /// each driver, a connection for each device address, the devices' parameters as item
    /// definitions by code (by index: code = 0x5FFF - index). The drivers reach parameters only:
    /// items, monitoring and files are not offered.
    /// </summary>
    public class CommunicationAdapterGdd : ICommunicationAdapter
    {
        /// <summary>
        /// The error message of every item operation, since this adapter can create no item.
        /// </summary>
        private const string NoItems = "The GDD drivers read and write parameters; they monitor no items";

        /// <summary>
        /// Register only appends and nothing removes, so registering the same driver twice offers
        /// two channels; every access takes the list's lock.
        /// </summary>
        private readonly List<GddChannel> channels = new List<GddChannel>();

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <summary>Creates the drivers of the folder: each public class implementing <see cref="IDriver"/> in its *.dll files.</summary>
        public IEnumerable<IDriver> LoadDrivers(string directory) =>
            Directory.GetFiles(directory, "*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
                .Where(type => type.IsClass && !type.IsAbstract && typeof(IDriver).IsAssignableFrom(type))
                .Select(type => (IDriver)Activator.CreateInstance(type));

        /// <summary>Offers a channel for each driver.</summary>
        public void Register(IList<IDriver> drivers)
        {
            lock (channels)
            {
                channels.AddRange(drivers.Select(driver => new GddChannel(this, driver)));
            }
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IChannel> SearchAvailableChannels()
        {
            lock (channels)
            {
                // A snapshot array is handed out, so a later Register does not change a collection
                // a caller already holds.
                return new ReadOnlyCollection<IChannel>(channels.ToArray());
            }
        }

        /// <inheritdoc />
        public IResult<IChannel, bool> Open(IChannel channel)
        {
            // Cast throws ArgumentException for a channel of another adapter before any state
            // changes.
            var gddChannel = Cast(channel);
            if (!gddChannel.IsOpen)
            {
                // Opening only marks the channel; the driver is first contacted when a connection
                // on it is opened. ChannelStateChanged is raised only on a real change, so
                // reopening an open channel returns true silently.
                gddChannel.Opened = true;
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
            }

            return new Result<IChannel, bool>(channel, true);
        }

        /// <inheritdoc />
        public void Close(IChannel channel)
        {
            var gddChannel = Cast(channel);
            if (gddChannel.IsOpen)
            {
                // The connections are copied first, since each Close(IConnection) calls the
                // channel's RemoveConnection while the loop runs; they are closed before the flag
                // is cleared.
                gddChannel.Connections.ToList().ForEach(Close);
                gddChannel.Opened = false;
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
            }
        }

        /// <summary>None: the drivers do not search their links; a connection is made by the device's address.</summary>
        public ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel) => new ReadOnlyCollection<IConnection>(new IConnection[0]);

        /// <inheritdoc />
        public IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) =>
            new Result<IChannel, IConnection>(channel, Cast(channel).GetConnection(connectionId));

        /// <summary>Opens the driver's link to the device; false when the channel is closed or the device does not answer.</summary>
        public IResult<IConnection, bool> Open(IConnection connection)
        {
            var gddConnection = Cast(connection);
            var channel = (GddChannel)gddConnection.Channel;
            // A closed channel fails without calling the driver, so Connect is only reached
            // through an open channel.
            if (!channel.IsOpen)
            {
                return new Result<IConnection, bool>(connection, false, "The channel is closed");
            }

            if (!gddConnection.IsOpen)
            {
                // Connect runs only when the connection is not yet open, and its answer becomes
                // the state, so a device that did not answer is tried again on the next Open.
                gddConnection.IsOpen = channel.Driver.Connect(gddConnection.Address);
            }

            // A failure names the address and the channel, for example "The device 3 does not
            // answer on COM1".
            return gddConnection.IsOpen
                ? new Result<IConnection, bool>(connection, true)
                : new Result<IConnection, bool>(connection, false, $"The device {gddConnection.Address} does not answer on {channel.Name}");
        }

        /// <inheritdoc />
        public void Close(IConnection connection)
        {
            var gddConnection = Cast(connection);
            // Disconnect is called only for an open connection, but the connection is removed from
            // its channel in either case, so closing a never-opened connection still drops it.
            if (gddConnection.IsOpen)
            {
                ((GddChannel)gddConnection.Channel).Driver.Disconnect(gddConnection.Address);
                gddConnection.IsOpen = false;
            }

            gddConnection.Channel.RemoveConnection(connection);
        }

        /// <inheritdoc />
        public IResult<IEnumerable<IResult<IChannel, IConnection>>, bool> CreateMultiConnections(IChannel channel, IEnumerable<string> connectionIds)
        {
            // ToList creates every connection now rather than lazily, and the overall result is
            // true even for an empty id list.
            var results = connectionIds.Select(id => CreateConnection(channel, id)).ToList();
            return new Result<IEnumerable<IResult<IChannel, IConnection>>, bool>(results, true);
        }

        /// <summary>Opens each connection; an error when one of them fails.</summary>
        public IResult<IEnumerable<IResult<IConnection, bool>>, bool> OpenMultiConnections(IEnumerable<IConnection> connections)
        {
            // Every connection is tried even after a failure; opened is true only when no result
            // has an error, so an empty list counts as opened.
            var results = connections.Select(Open).ToList();
            bool opened = results.All(result => !result.HasError);
            return new Result<IEnumerable<IResult<IConnection, bool>>, bool>(results, opened, !opened);
        }

        /// <inheritdoc />
        public IResult<IEnumerable<IConnection>, bool> CloseMultiConnections(IEnumerable<IConnection> connections)
        {
            // The list is taken once, so the returned collection still holds every connection
            // after Close has removed them from their channels.
            var closed = connections.ToList();
            closed.ForEach(Close);
            return new Result<IEnumerable<IConnection>, bool>(closed, true);
        }

        /// <summary>None: the drivers do not search their links.</summary>
        public ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel) => new ReadOnlyCollection<IDictionary<string, object>>(new IDictionary<string, object>[0]);

        /// <summary>False: devices are not configured over the drivers.</summary>
        public bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest) => false;

        /// <inheritdoc />
        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength) =>
            new Result<IConnection, IItemDefinition>(connection, new GddItemDefinition(Cast(connection), code, subCode, itemDataType));

        /// <inheritdoc />
        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength) =>
            CreateItemDefinitionByCode(connection, 0x5FFF - index, subIndex, itemDataType, byteLength);

        /// <inheritdoc />
        public IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition) =>
            new Result<IItemDefinition, IItem>(itemDefinition, null, NoItems);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, IItem>> AddItems(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) =>
            new ReadOnlyCollection<IResult<IItemDefinition, IItem>>(itemDefinitions.Select(definition => AddItem(channel, definition)));

        /// <inheritdoc />
        public IResult<IItem, bool> RemoveItem(IChannel channel, IItem item) => new Result<IItem, bool>(item, false, NoItems);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IChannel channel, IEnumerable<IItem> items) =>
            new ReadOnlyCollection<IResult<IItem, bool>>(items.Select(item => RemoveItem(channel, item)));

        /// <summary>Reads the parameter from the device, as a value of the definition's type.</summary>
        public IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition)
        {
            // This cast sits outside the try, so a definition of another adapter throws
            // InvalidCastException instead of returning an error result.
            var definition = (GddItemDefinition)itemDefinition;
            try
            {
                // Driver throws IOException when the connection is closed, which the catch below
                // turns into an error result like a failing device read.
                object value = Driver(definition).Read(definition.Connection.Address, definition.Code, definition.SubCode);
                return new Result<IItemDefinition, object>(itemDefinition, ItemValues.ToItemType(value, definition.ItemDataType));
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                // Only I/O and conversion failures become an error result carrying the exception's
                // message; any other exception reaches the caller.
                return new Result<IItemDefinition, object>(itemDefinition, null, e.Message);
            }
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, object>> Read(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) =>
            new ReadOnlyCollection<IResult<IItemDefinition, object>>(itemDefinitions.Select(definition => Read(channel, definition)));

        /// <inheritdoc />
        public IResult<IItem, object> Read(IChannel channel, IItem item) => new Result<IItem, object>(item, null, NoItems);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, object>> Read(IChannel channel, IEnumerable<IItem> items) =>
            new ReadOnlyCollection<IResult<IItem, object>>(items.Select(item => Read(channel, item)));

        /// <summary>Writes the value, converted to the definition's type, to the device's parameter.</summary>
        public IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value)
        {
            var definition = (GddItemDefinition)itemDefinition;
            try
            {
                // The value is converted before the driver is called, so a value that does not fit
                // the definition's type never reaches the device.
                Driver(definition).Write(definition.Connection.Address, definition.Code, definition.SubCode, ItemValues.ToItemType(value, definition.ItemDataType));
                return new Result<IItemDefinition, bool>(itemDefinition, true);
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                // The same four exception kinds as in Read become a false result with the message.
                return new Result<IItemDefinition, bool>(itemDefinition, false, e.Message);
            }
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, bool>> Write(IChannel channel, IDictionary<IItemDefinition, object> itemValues) =>
            new ReadOnlyCollection<IResult<IItemDefinition, bool>>(itemValues.Select(itemValue => Write(channel, itemValue.Key, itemValue.Value)));

        /// <inheritdoc />
        public IResult<IItem, bool> Write(IChannel channel, IItem item, object value) => new Result<IItem, bool>(item, false, NoItems);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, bool>> Write(IChannel channel, IDictionary<IItem, object> itemValues) =>
            new ReadOnlyCollection<IResult<IItem, bool>>(itemValues.Select(itemValue => Write(channel, itemValue.Key, itemValue.Value)));

        /// <summary>Nothing to suspend: the channels report no data changes.</summary>
        public void SuspendDataChange()
        {
        }

        /// <summary>Nothing to resume: the channels report no data changes.</summary>
        public void ResumeDataChange()
        {
        }

        /// <inheritdoc />
        public void ShutDown() => SearchAvailableChannels().ToList().ForEach(Close);

        /// <summary>None: the drivers reach parameters, not files.</summary>
        public IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection) => null;

        /// <summary>The driver of an open connection; an IOException when the connection is closed.</summary>
        private static IDriver Driver(GddItemDefinition definition)
        {
            // The check is on the connection; closing a channel closes all its connections first,
            // so a closed channel also fails here.
            if (!definition.Connection.IsOpen)
            {
                throw new IOException($"The connection to {definition.Connection.Address} is closed");
            }

            return ((GddChannel)definition.Connection.Channel).Driver;
        }

        /// <summary>
        /// Channels and connections made by another adapter are refused with ArgumentException
        /// naming the parameter.
        /// </summary>
        private static GddChannel Cast(IChannel channel) =>
            channel as GddChannel ?? throw new ArgumentException("Invalid channel type!", nameof(channel));

        /// <summary>
        /// As for channels: only this adapter's GddConnection objects are accepted.
        /// </summary>
        private static GddConnection Cast(IConnection connection) =>
            connection as GddConnection ?? throw new ArgumentException("Invalid connection type!", nameof(connection));
    }
}
