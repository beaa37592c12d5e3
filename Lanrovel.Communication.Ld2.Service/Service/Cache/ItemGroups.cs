/*
 * Creates and keeps a channel's item groups by handle, numbered from 1, and forwards per-group
 * settings to them. Public operations on an unknown group throw KeyNotFoundException, while the
 * internal ones used by ItemCache skip missing groups. Closing a group disposes it, which stops
 * its timer.
 */
using System.Collections.Concurrent;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;
using Lanrovel.Logging.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

public sealed class ItemGroups(ItemCache cache, ChannelCacheEntry channel, ILog log) : IItemGroups
{
    private readonly ConcurrentDictionary<ItemGroupHandle, ItemGroup> groups = new();
    private int lastHandle;

    public int Count => groups.Count;

    public ItemGroupHandle Create(ClientHandle client, DateTime firstStart, TimeSpan interval, bool isEnabled)
    {
        // IsEnabled and Interval are set before the group is stored and started, so the very first
        // tick already sees them.
        var group = new ItemGroup(new ItemGroupHandle(Interlocked.Increment(ref lastHandle)), client, cache, channel, log) { IsEnabled = isEnabled, Interval = interval };
        groups[group.Handle] = group;
        // Rebase uses Interval as the period, which is why it runs after Interval is set.
        group.Rebase(firstStart);
        return group.Handle;
    }

    public void Enable(ItemGroupHandle handle, bool isEnabled) => Get(handle).IsEnabled = isEnabled;

    public void SetTime(ItemGroupHandle handle, TimeSpan interval) => Get(handle).SetTime(interval);

    public void Rebase(ItemGroupHandle handle, DateTime restart) => Get(handle).Rebase(restart);

    public void Assign(ItemGroupHandle handle, ItemHandle[] items)
    {
        // Handles of items that are not in the cache are silently skipped, and assigning an item
        // twice keeps a single entry.
        foreach (var item in items.Where(i => cache.GetItem(i) != null))
        {
            Get(handle).Items[item] = true;
        }
    }

    public void UnAssign(ItemGroupHandle handle, ItemHandle[] items)
    {
        // Items not in the group are ignored. An unknown group throws on the first item, but not
        // when items is empty.
        foreach (var item in items)
        {
            Get(handle).Items.TryRemove(item, out _);
        }
    }

    public int CountItems(ItemGroupHandle handle) => Get(handle).Items.Count;

    public void Close(ItemGroupHandle handle)
    {
        if (groups.TryRemove(handle, out var group))
        {
            group.Dispose();
        }
    }

    internal void TryAssign(ItemGroupHandle handle, IEnumerable<ItemHandle> items)
    {
        // Called by ItemCache after it creates items; when the group is missing, the items stay
        // ungrouped.
        if (groups.ContainsKey(handle))
        {
            Assign(handle, items.ToArray());
        }
    }

    internal void Forget(ItemHandle[] items)
    {
        // Every group is searched, because one item handle may have been assigned to several
        // groups.
        foreach (var group in groups.Values)
        {
            foreach (var item in items)
            {
                group.Items.TryRemove(item, out _);
            }
        }
    }

    internal void CloseClient(ClientHandle client)
    {
        // Close removes groups from the dictionary during this loop, which ConcurrentDictionary
        // enumeration allows.
        foreach (var group in groups.Values.Where(g => g.Client == client))
        {
            Close(group.Handle);
        }
    }

    private ItemGroup Get(ItemGroupHandle handle) => groups.TryGetValue(handle, out var group) ? group : throw new KeyNotFoundException($"No item group {handle.Value}");
}
