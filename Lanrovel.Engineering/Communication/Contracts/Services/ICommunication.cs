using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Engineering.Communication.Contracts.Services
{
    /// <summary>
    /// Communication with devices, whatever the adapter: each call goes to the adapter of the
    /// channel it is given, or of the connection's channel.
    /// </summary>
    public interface ICommunication
    {
        IResult<IChannel, bool> Open(IChannel channel);

        IResult<IConnection, bool> Open(IConnection connection);

        void Close(IChannel channel);

        void Close(IConnection connection);

        IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId);

        IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType);

        IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType);

        IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition);

        IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value);
    }
}
