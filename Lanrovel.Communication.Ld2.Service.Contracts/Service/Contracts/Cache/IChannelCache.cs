using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// The channels of the server, shared by all clients.
/// </summary>
public interface IChannelCache
{
    IEnumerable<IChannelCacheEntry> Channels { get; }

    IChannelCacheEntry Get(ChannelHandle channel, ClientHandle client);

    Task<DriverCommandResult> RunCommand(DriverCommand command);

    /// <summary>
    /// Closes the client on every channel.
    /// </summary>
    Task CloseClientAsync(ClientHandle client);
}
