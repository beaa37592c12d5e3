/*
 * Keeps one connection per device address for a channel, shared by all of its clients, with
 * handles numbered from 1. Creating a connection reuses an existing one with the same address.
 * Removing a connection closes it for one client and drops it from the cache once it is no longer
 * open.
 */
using System.Collections.Concurrent;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

public sealed class ConnectionCache(ChannelCacheEntry channel) : IConnectionCache
{
    private readonly ConcurrentDictionary<ConnectionHandle, Connection> connections = new();
    /// <summary>
    /// The last handle given out; it only changes under the lock in GetOrCreate.
    /// </summary>
    private int lastHandle;

    public IConnection? Get(ConnectionHandle handle) => connections.GetValueOrDefault(handle);

    public async Task<IEnumerable<ConnectionInfo>> AutoFillAsync(ClientHandle client, string scanPath)
    {
        // The last two path segments are cut off to get an address prefix, so for "a/b/c/d" only
        // devices whose address starts with "a/b" are kept. A path of one or two segments is used
        // whole. Devices the scan could not identify are skipped.
        var parts = scanPath.Split('/');
        var path = parts.Length > 2 ? string.Join('/', parts[..^2]) : scanPath;
        var scan = await channel.ScanAsync().ConfigureAwait(false);
        return scan.Where(s => s.DeviceType != null && s.Address.StartsWith(path, StringComparison.Ordinal))
            .Select(s => GetOrCreate(s.Address).Info)
            .ToList();
    }

    /// <summary>
    /// Only the part before the first '/' is used, so "dev1/x" and "dev1" share one connection.
    /// </summary>
    public ConnectionInfo CreateConnection(string address, ClientHandle client) => GetOrCreate(address.Split('/')[0]).Info;

    public void Remove(ConnectionHandle handle, ClientHandle client)
    {
        if (connections.TryGetValue(handle, out var connection))
        {
            connection.Close(client);
            if (!connection.IsOpen)
            {
                connections.TryRemove(handle, out _);
            }
        }
    }

    internal void CloseClient(ClientHandle client)
    {
        foreach (var connection in connections.Values)
        {
            connection.Close(client);
        }
    }

    private Connection GetOrCreate(string address)
    {
        // The lock makes find-or-add a single step, so two callers with the same address get the
        // same connection. The new handle is ++lastHandle, so the first connection gets 1.
        lock (connections)
        {
            return connections.Values.FirstOrDefault(c => c.Info.Id == address)
                ?? (connections[new ConnectionHandle(++lastHandle)] = new Connection(new ConnectionHandle(lastHandle), address, channel));
        }
    }
}
