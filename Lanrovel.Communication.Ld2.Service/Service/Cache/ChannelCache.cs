/*
 * Holds the fixed set of channel entries and passes lookups, commands and client teardown on to
 * them. The entries are copied into an array once at construction, so the set never changes
 * afterwards, and lookups scan that array by handle.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

public sealed class ChannelCache(IEnumerable<ChannelCacheEntry> channels) : IChannelCache
{
    private const string ClientDropped = "Client dropped";

    private readonly ChannelCacheEntry[] channels = channels.ToArray();

    public IEnumerable<IChannelCacheEntry> Channels => channels;

    /// <summary>
    /// An unknown channel handle throws KeyNotFoundException instead of returning null.
    /// </summary>
    public IChannelCacheEntry Get(ChannelHandle channel, ClientHandle client) =>
        channels.FirstOrDefault(c => c.Info.Handle == channel) ?? throw new KeyNotFoundException($"No channel {channel.Value}");

    /// <summary>
    /// The drivers know no command but <see cref="DriverCommand.None"/>.
    /// </summary>
    public Task<DriverCommandResult> RunCommand(DriverCommand command) =>
        Task.FromResult(command == DriverCommand.None ? DriverCommandResult.Success : DriverCommandResult.NotSupported);

    /// <summary>
    /// The client is closed on every channel at the same time. The task finishes when all channels
    /// are done, including channels where the client had no view and only its items and connections
    /// are released.
    /// </summary>
    public Task CloseClientAsync(ClientHandle client) => Task.WhenAll(channels.Select(c => c.CloseClientAsync(client, ClientDropped)));
}
