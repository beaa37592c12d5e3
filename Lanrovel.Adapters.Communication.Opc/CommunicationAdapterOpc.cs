/*
 * Implements ICommunicationAdapter with no OPC connectivity. SearchAvailableChannels always
 * returns an empty list, so no channel, connection, item or definition of this adapter can exist.
 * Every method that takes one throws the ArgumentException built by NotOpc, without looking at its
 * argument. The events are never raised, suspend, resume and shutdown do nothing, and no file
 * adapter is given.
 */
using System;
using System.Collections.Generic;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.Opc
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> for OPC (classic) servers. The
    /// repository holds no OPC client, so the adapter finds no channel; a channel, connection or
    /// item of another adapter handed to it is refused.
    /// </summary>
    public class CommunicationAdapterOpc : ICommunicationAdapter
    {
        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <summary>None: there is no OPC client.</summary>
        public ReadOnlyCollection<IChannel> SearchAvailableChannels() => new ReadOnlyCollection<IChannel>(new IChannel[0]);

        /// <summary>
        /// Throws for any argument, null included, since this adapter never hands out a channel to
        /// open.
        /// </summary>
        public IResult<IChannel, bool> Open(IChannel channel) => throw NotOpc();

        /// <summary>
        /// Closing throws as well, so callers must not send channels of other adapters here during
        /// shutdown loops.
        /// </summary>
        public void Close(IChannel channel) => throw NotOpc();

        /// <summary>
        /// Searching connections throws instead of returning an empty list, unlike the channel
        /// search above.
        /// </summary>
        public ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel) => throw NotOpc();

        public IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) => throw NotOpc();

        /// <summary>
        /// Connections can only come from CreateConnection, which throws, so any connection given
        /// here belongs elsewhere.
        /// </summary>
        public IResult<IConnection, bool> Open(IConnection connection) => throw NotOpc();

        public void Close(IConnection connection) => throw NotOpc();

        public IResult<IEnumerable<IResult<IChannel, IConnection>>, bool> CreateMultiConnections(IChannel channel, IEnumerable<string> connectionIds) => throw NotOpc();

        /// <summary>
        /// Even an empty sequence throws, because the argument is never enumerated.
        /// </summary>
        public IResult<IEnumerable<IResult<IConnection, bool>>, bool> OpenMultiConnections(IEnumerable<IConnection> connections) => throw NotOpc();

        public IResult<IEnumerable<IConnection>, bool> CloseMultiConnections(IEnumerable<IConnection> connections) => throw NotOpc();

        public ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel) => throw NotOpc();

        /// <summary>
        /// Throws rather than returning false for a refused configuration.
        /// </summary>
        public bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest) => throw NotOpc();

        /// <summary>
        /// No definition can be created, so byte length and data type are never checked.
        /// </summary>
        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength) => throw NotOpc();

        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength) => throw NotOpc();

        public IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition) => throw NotOpc();

        public ReadOnlyCollection<IResult<IItemDefinition, IItem>> AddItems(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) => throw NotOpc();

        public IResult<IItem, bool> RemoveItem(IChannel channel, IItem item) => throw NotOpc();

        public ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IChannel channel, IEnumerable<IItem> items) => throw NotOpc();

        /// <summary>
        /// Reads and writes of every overload throw before any value is touched.
        /// </summary>
        public IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition) => throw NotOpc();

        public ReadOnlyCollection<IResult<IItemDefinition, object>> Read(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) => throw NotOpc();

        public IResult<IItem, object> Read(IChannel channel, IItem item) => throw NotOpc();

        public ReadOnlyCollection<IResult<IItem, object>> Read(IChannel channel, IEnumerable<IItem> items) => throw NotOpc();

        public IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value) => throw NotOpc();

        public ReadOnlyCollection<IResult<IItemDefinition, bool>> Write(IChannel channel, IDictionary<IItemDefinition, object> itemValues) => throw NotOpc();

        public IResult<IItem, bool> Write(IChannel channel, IItem item, object value) => throw NotOpc();

        public ReadOnlyCollection<IResult<IItem, bool>> Write(IChannel channel, IDictionary<IItem, object> itemValues) => throw NotOpc();

        /// <summary>Nothing to suspend: there is no channel.</summary>
        public void SuspendDataChange()
        {
        }

        /// <summary>Nothing to resume: there is no channel.</summary>
        public void ResumeDataChange()
        {
        }

        /// <summary>Nothing to close: there is no channel.</summary>
        public void ShutDown()
        {
        }

        /// <summary>Null: there is no OPC connection.</summary>
        public IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection) => null;

        /// <summary>
        /// A new exception per call; its message covers channels, connections and items alike,
        /// since every refusing method shares it.
        /// </summary>
        private static ArgumentException NotOpc() => new ArgumentException("Not a channel, connection or item of the OPC adapter");
    }
}
