/*
 * Forwards data, channel and connection changes to whoever subscribed to the matching event,
 * tagged with the client and channel they concern. Each On method returns the handler's task so
 * callers can await delivery.
 */
using Lanrovel.Communication.Ld2.Service.Contracts;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service;

/// <summary>
/// Raises the push messages of the channels, connections and item groups.
/// </summary>
public sealed class PushMessages : IPushMessages
{
    public event Func<ClientHandle, ChannelHandle, IEnumerable<ItemValueWithHandle>, Task>? DataChange;

    public event Func<ClientHandle, ChannelHandle, ChannelState, Task>? ChannelChange;

    public event Func<ClientHandle, ChannelHandle, ConnectionHandle, ConnectionState, Task>? ConnectionChange;

    /// <summary>
    /// With no subscriber a completed task is returned. With several subscribers, invoking the
    /// multicast delegate runs them all, but only the last handler's task comes back.
    /// </summary>
    public Task OnDataChange(ClientHandle client, ChannelHandle channel, IEnumerable<ItemValueWithHandle> values) =>
        DataChange?.Invoke(client, channel, values) ?? Task.CompletedTask;

    public Task OnChannelChange(ClientHandle client, ChannelHandle channel, ChannelState state) =>
        ChannelChange?.Invoke(client, channel, state) ?? Task.CompletedTask;

    public Task OnConnectionChange(ClientHandle client, ChannelHandle channel, ConnectionHandle connection, ConnectionState state) =>
        ConnectionChange?.Invoke(client, channel, connection, state) ?? Task.CompletedTask;
}
