/*
 * Holds no adapter of its own: each call reads CommunicationAdapter from the channel, or from the
 * connection's Channel, and forwards the arguments unchanged, so results and errors are exactly
 * those of that adapter. A null channel or connection, or one with no adapter, fails with a
 * NullReferenceException.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>
    /// The communication service: hands each call to the adapter of the channel, or of the
    /// connection's channel. Item definitions are made with no byte length given (0).
    /// </summary>
    public class CommunicationService : ICommunication
    {
        public IResult<IChannel, bool> Open(IChannel channel) => channel.CommunicationAdapter.Open(channel);

        public IResult<IConnection, bool> Open(IConnection connection) => connection.Channel.CommunicationAdapter.Open(connection);

        public void Close(IChannel channel) => channel.CommunicationAdapter.Close(channel);

        public void Close(IConnection connection) => connection.Channel.CommunicationAdapter.Close(connection);

        public IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) =>
            channel.CommunicationAdapter.CreateConnection(channel, connectionId);

        /// <summary>
        /// The adapter's byteLength is always 0 here; this service offers no way to give another
        /// length.
        /// </summary>
        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType) =>
            connection.Channel.CommunicationAdapter.CreateItemDefinitionByCode(connection, code, subCode, itemDataType, 0);

        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType) =>
            connection.Channel.CommunicationAdapter.CreateItemDefinitionByIndex(connection, index, subIndex, itemDataType, 0);

        /// <summary>
        /// Read and Write take a channel, not a connection; DeviceItems passes connection.Channel
        /// together with a definition made on that connection.
        /// </summary>
        public IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition) =>
            channel.CommunicationAdapter.Read(channel, itemDefinition);

        public IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value) =>
            channel.CommunicationAdapter.Write(channel, itemDefinition, value);
    }
}
