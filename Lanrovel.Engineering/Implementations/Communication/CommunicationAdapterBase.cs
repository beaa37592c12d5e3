/*
 * Subclasses implement the single operations on channels, connections, item definitions and items,
 * and the data change events. The base class builds each batch call from those: one single call
 * per element, in the order the sequence or dictionary gives, with one result per element.
 * CommunicationService reaches these members through the CommunicationAdapter of a channel, and
 * CommunicationAdapterPool merges SearchAvailableChannels and calls ShutDown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>
    /// Base of the communication adapters: the calls on several connections, items or item
    /// definitions make the single call for each in turn.
    /// </summary>
    public abstract class CommunicationAdapterBase : ICommunicationAdapter
    {
        /// <inheritdoc />
        public abstract event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public abstract event EventHandler<OnDataChangeEventArgs> OnDataChange;

        public abstract ReadOnlyCollection<IChannel> SearchAvailableChannels();

        /// <summary>
        /// CommunicationService.Open(IChannel) forwards here from the channel's own adapter.
        /// </summary>
        public abstract IResult<IChannel, bool> Open(IChannel channel);

        public abstract void Close(IChannel channel);

        public abstract ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel);

        /// <summary>
        /// CreateMultiConnections calls this once per connection id, always with the same channel,
        /// so there is one result per id.
        /// </summary>
        public abstract IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId);

        /// <summary>
        /// OpenMultiConnections passes this overload as a method group, calling it once for each
        /// connection.
        /// </summary>
        public abstract IResult<IConnection, bool> Open(IConnection connection);

        /// <summary>
        /// CloseMultiConnections calls this for each connection in the list it has taken.
        /// </summary>
        public abstract void Close(IConnection connection);

        /// <inheritdoc />
        public IResult<IEnumerable<IResult<IChannel, IConnection>>, bool> CreateMultiConnections(IChannel channel, IEnumerable<string> connectionIds) =>
            MultiConnectionResult.Of(connectionIds.Select(id => CreateConnection(channel, id)));

        /// <inheritdoc />
        public IResult<IEnumerable<IResult<IConnection, bool>>, bool> OpenMultiConnections(IEnumerable<IConnection> connections) =>
            MultiConnectionResult.Of(connections.Select(Open));

        /// <inheritdoc />
        public IResult<IEnumerable<IConnection>, bool> CloseMultiConnections(IEnumerable<IConnection> connections)
        {
            // ToList runs through the sequence once, so every Close has happened before the method
            // returns, whatever the caller then does with the result.
            var closed = connections.ToList();
            closed.ForEach(Close);
            // True is returned whatever happened, since Close reports nothing; an exception from
            // one Close ends the loop before the remaining connections.
            return new Result<IEnumerable<IConnection>, bool>(closed, true);
        }

        public abstract ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel);

        public abstract bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest);

        /// <summary>
        /// CommunicationService always passes 0 as byteLength.
        /// </summary>
        public abstract IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength);

        public abstract IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength);

        /// <summary>
        /// AddItems calls this once per definition with the same channel.
        /// </summary>
        public abstract IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, IItem>> AddItems(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) =>
            new ReadOnlyCollection<IResult<IItemDefinition, IItem>>(itemDefinitions.Select(definition => AddItem(channel, definition)));

        /// <summary>
        /// RemoveItems calls this once per item with the same channel.
        /// </summary>
        public abstract IResult<IItem, bool> RemoveItem(IChannel channel, IItem item);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IChannel channel, IEnumerable<IItem> items) =>
            new ReadOnlyCollection<IResult<IItem, bool>>(items.Select(item => RemoveItem(channel, item)));

        /// <summary>
        /// The batch Read over definitions calls this once each; DeviceItems reaches it through
        /// CommunicationService with the connection's channel.
        /// </summary>
        public abstract IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, object>> Read(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) =>
            new ReadOnlyCollection<IResult<IItemDefinition, object>>(itemDefinitions.Select(definition => Read(channel, definition)));

        /// <summary>
        /// The batch Read over items calls this once each.
        /// </summary>
        public abstract IResult<IItem, object> Read(IChannel channel, IItem item);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, object>> Read(IChannel channel, IEnumerable<IItem> items) =>
            new ReadOnlyCollection<IResult<IItem, object>>(items.Select(item => Read(channel, item)));

        /// <summary>
        /// The dictionary overload calls this once per key and value pair, in the dictionary's
        /// enumeration order, which is not defined.
        /// </summary>
        public abstract IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, bool>> Write(IChannel channel, IDictionary<IItemDefinition, object> itemValues) =>
            new ReadOnlyCollection<IResult<IItemDefinition, bool>>(itemValues.Select(itemValue => Write(channel, itemValue.Key, itemValue.Value)));

        /// <summary>
        /// The dictionary overload calls this once per item and value pair.
        /// </summary>
        public abstract IResult<IItem, bool> Write(IChannel channel, IItem item, object value);

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, bool>> Write(IChannel channel, IDictionary<IItem, object> itemValues) =>
            new ReadOnlyCollection<IResult<IItem, bool>>(itemValues.Select(itemValue => Write(channel, itemValue.Key, itemValue.Value)));

        public abstract void SuspendDataChange();

        public abstract void ResumeDataChange();

        /// <summary>
        /// CommunicationAdapterPool.ShutDown calls this on each registered adapter.
        /// </summary>
        public abstract void ShutDown();

        public abstract IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection);
    }
}
