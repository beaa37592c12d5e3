using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts;

/// <summary>
/// Events for each client: data changes of its item groups, and state changes of its channels and connections.
/// </summary>
public interface IPushMessages
{
    event Func<ClientHandle, ChannelHandle, IEnumerable<ItemValueWithHandle>, Task>? DataChange;

    event Func<ClientHandle, ChannelHandle, ChannelState, Task>? ChannelChange;

    event Func<ClientHandle, ChannelHandle, ConnectionHandle, ConnectionState, Task>? ConnectionChange;
}
