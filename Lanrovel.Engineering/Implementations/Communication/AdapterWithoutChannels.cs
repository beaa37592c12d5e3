using System;
using System.Collections.Generic;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>
    /// A communication adapter for which the repository holds no client: it finds no channel, and a
    /// channel, connection or item of another adapter handed to it is refused.
    /// </summary>
    public abstract class AdapterWithoutChannels : ICommunicationAdapter
    {
        private readonly string name;

        protected AdapterWithoutChannels(string name)
        {
            this.name = name;
        }

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <summary>None: the adapter has no channel.</summary>
        public ReadOnlyCollection<IChannel> SearchAvailableChannels() => new ReadOnlyCollection<IChannel>(new IChannel[0]);

        public IResult<IChannel, bool> Open(IChannel channel) => throw this.NotOwn();

        public void Close(IChannel channel) => throw this.NotOwn();

        public ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel) => throw this.NotOwn();

        public IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) => throw this.NotOwn();

        public IResult<IConnection, bool> Open(IConnection connection) => throw this.NotOwn();

        public void Close(IConnection connection) => throw this.NotOwn();

        public IResult<IEnumerable<IResult<IChannel, IConnection>>, bool> CreateMultiConnections(IChannel channel, IEnumerable<string> connectionIds) => throw this.NotOwn();

        public IResult<IEnumerable<IResult<IConnection, bool>>, bool> OpenMultiConnections(IEnumerable<IConnection> connections) => throw this.NotOwn();

        public IResult<IEnumerable<IConnection>, bool> CloseMultiConnections(IEnumerable<IConnection> connections) => throw this.NotOwn();

        public ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel) => throw this.NotOwn();

        public bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest) => throw this.NotOwn();

        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength) => throw this.NotOwn();

        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength) => throw this.NotOwn();

        public IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition) => throw this.NotOwn();

        public ReadOnlyCollection<IResult<IItemDefinition, IItem>> AddItems(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) => throw this.NotOwn();

        public IResult<IItem, bool> RemoveItem(IChannel channel, IItem item) => throw this.NotOwn();

        public ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IChannel channel, IEnumerable<IItem> items) => throw this.NotOwn();

        public IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition) => throw this.NotOwn();

        public ReadOnlyCollection<IResult<IItemDefinition, object>> Read(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions) => throw this.NotOwn();

        public IResult<IItem, object> Read(IChannel channel, IItem item) => throw this.NotOwn();

        public ReadOnlyCollection<IResult<IItem, object>> Read(IChannel channel, IEnumerable<IItem> items) => throw this.NotOwn();

        public IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value) => throw this.NotOwn();

        public ReadOnlyCollection<IResult<IItemDefinition, bool>> Write(IChannel channel, IDictionary<IItemDefinition, object> itemValues) => throw this.NotOwn();

        public IResult<IItem, bool> Write(IChannel channel, IItem item, object value) => throw this.NotOwn();

        public ReadOnlyCollection<IResult<IItem, bool>> Write(IChannel channel, IDictionary<IItem, object> itemValues) => throw this.NotOwn();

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

        /// <summary>Null: the adapter has no connection.</summary>
        public IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection) => null;

        private ArgumentException NotOwn() => new ArgumentException("Not a channel, connection or item of the " + this.name + " adapter");
    }
}
