using System;
using System.Collections.Generic;

namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>
    /// Reaches devices over the channels it offers: opens channels and connections, defines,
    /// reads and writes the items of devices and reports their changes.
    /// </summary>
    public interface ICommunicationAdapter
    {
        /// <summary>Raised when a channel's state changes.</summary>
        event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <summary>Raised with the new values of the items added to a channel.</summary>
        event EventHandler<OnDataChangeEventArgs> OnDataChange;

        ReadOnlyCollection<IChannel> SearchAvailableChannels();

        IResult<IChannel, bool> Open(IChannel channel);

        void Close(IChannel channel);

        ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel);

        IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId);

        IResult<IConnection, bool> Open(IConnection connection);

        void Close(IConnection connection);

        IResult<IEnumerable<IResult<IChannel, IConnection>>, bool> CreateMultiConnections(IChannel channel, IEnumerable<string> connectionIds);

        IResult<IEnumerable<IResult<IConnection, bool>>, bool> OpenMultiConnections(IEnumerable<IConnection> connections);

        IResult<IEnumerable<IConnection>, bool> CloseMultiConnections(IEnumerable<IConnection> connections);

        /// <summary>Scans the channel's devices: one dictionary of settings per device.</summary>
        ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel);

        bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest);

        IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength);

        IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength);

        IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition);

        ReadOnlyCollection<IResult<IItemDefinition, IItem>> AddItems(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions);

        IResult<IItem, bool> RemoveItem(IChannel channel, IItem item);

        ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IChannel channel, IEnumerable<IItem> items);

        IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition);

        ReadOnlyCollection<IResult<IItemDefinition, object>> Read(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions);

        IResult<IItem, object> Read(IChannel channel, IItem item);

        ReadOnlyCollection<IResult<IItem, object>> Read(IChannel channel, IEnumerable<IItem> items);

        IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value);

        ReadOnlyCollection<IResult<IItemDefinition, bool>> Write(IChannel channel, IDictionary<IItemDefinition, object> itemValues);

        IResult<IItem, bool> Write(IChannel channel, IItem item, object value);

        ReadOnlyCollection<IResult<IItem, bool>> Write(IChannel channel, IDictionary<IItem, object> itemValues);

        void SuspendDataChange();

        void ResumeDataChange();

        /// <summary>Closes the open channels and ends the adapter's work.</summary>
        void ShutDown();

        /// <summary>The file services for the connection, or null where the adapter has none for it.</summary>
        IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection);
    }
}
