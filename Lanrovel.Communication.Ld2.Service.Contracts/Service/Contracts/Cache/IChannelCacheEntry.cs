using System.Diagnostics.CodeAnalysis;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// One channel: its connections and items, and a view of it for each client that opened it.
/// </summary>
public interface IChannelCacheEntry
{
    ChannelInfo Info { get; }

    IItemCache ItemCache { get; }

    IConnectionCache ConnectionCache { get; }

    Task<IChannelView> OpenClientAsync(ClientHandle client);

    /// <summary>
    /// Closes the client's view, connections, items and item groups.
    /// </summary>
    Task CloseClientAsync(ClientHandle client, string reason);

    Task Configure(Dictionary<string, object> settings);

    /// <summary>
    /// The client's view; a closed one when the client has not opened the channel.
    /// </summary>
    IChannelView GetView(ClientHandle client);

    bool TryGetView(ClientHandle client, [NotNullWhen(true)] out IChannelView? view);

    /// <summary>
    /// Every device on the channel, identified by the device settings.
    /// </summary>
    Task<IEnumerable<ScanResult>> ScanAsync();
}
