/*
 * Stores a channel's item definitions and items by handle and owns the channel's item groups;
 * definitions and items each have their own counter starting at 1. A definition describes a
 * parameter on a connection and belongs to the client that created it. Items are made from
 * definitions, are read once when created, and can be placed in a group. Removing definitions also
 * removes their items, and removing items also takes them out of every group. All device reads and
 * writes go through the definition.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;
using Lanrovel.Logging.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

public sealed class ItemCache : IItemCache
{
    private readonly ConcurrentDictionary<ItemDefinitionHandle, ItemDefinition> definitions = new();
    private readonly ConcurrentDictionary<ItemHandle, Item> items = new();
    private int lastDefinition;
    private int lastItem;

    public ItemCache(ChannelCacheEntry channel, ILog log) => ItemGroups = new ItemGroups(this, channel, log);

    public ItemGroups ItemGroups { get; }

    IItemGroups IItemCache.ItemGroups => ItemGroups;

    /// <summary>
    /// True while anything at all is stored, whichever client it belongs to.
    /// </summary>
    public bool IsAnyClientConnected => !definitions.IsEmpty || !items.IsEmpty || ItemGroups.Count > 0;

    /// <summary>
    /// Every configuration gets a new definition, even when an identical one already exists. The
    /// client is stored with it, and that is what CloseClient later uses to find the client's
    /// definitions.
    /// </summary>
    public IItemDefinition[] CreateDefinitions(IConnection connection, ClientHandle client, ItemDefinitionConfiguration[] configurations) =>
        configurations.Select(c =>
        {
            var definition = new ItemDefinition(new ItemDefinitionHandle(Interlocked.Increment(ref lastDefinition)), c, connection, client);
            definitions[definition.Handle] = definition;
            return (IItemDefinition)definition;
        }).ToArray();

    /// <summary>
    /// Removes the definitions with their items.
    /// </summary>
    public void RemoveDefinitions(ItemDefinitionHandle[] handles, ClientHandle client)
    {
        foreach (var handle in handles)
        {
            definitions.TryRemove(handle, out _);
        }
        // Items are found by scanning every item for a matching definition handle; unknown handles
        // match nothing.
        RemoveItems(items.Values.Where(i => handles.Contains(i.Definition.Handle)).Select(i => i.Handle).ToArray());
    }

    public async Task<IItem[]> CreateItemsAsync(ItemDefinitionHandle[] definitionHandles, ItemGroupHandle group, ClientHandle client)
    {
        var created = new List<Item>();
        // Unknown definition handles are skipped without an error, so the result can be shorter
        // than the input.
        foreach (var handle in definitionHandles)
        {
            if (definitions.TryGetValue(handle, out var definition))
            {
                // This first read fills LastValue, which Item.Value needs.
                await definition.ReadValueAsync().ConfigureAwait(false);
                var item = new Item(new ItemHandle(Interlocked.Increment(ref lastItem)), definition);
                items[item.Handle] = item;
                created.Add(item);
            }
        }
        // If the group handle does not exist, the new items simply stay ungrouped instead of
        // causing an error.
        ItemGroups.TryAssign(group, created.Select(i => i.Handle));
        return created.ToArray();
    }

    public void RemoveItems(ItemHandle[] handles)
    {
        foreach (var handle in handles)
        {
            items.TryRemove(handle, out _);
        }
        ItemGroups.Forget(handles);
    }

    /// <summary>
    /// Looks the item up by its handle and returns its definition, or null when the item is
    /// unknown.
    /// </summary>
    public IItemDefinition? GetDefinition(ItemHandle handle) => items.TryGetValue(handle, out var item) ? item.Definition : null;

    public IItemDefinition? GetDefinition(ItemDefinitionHandle handle) => definitions.GetValueOrDefault(handle);

    public Item? GetItem(ItemHandle handle) => items.GetValueOrDefault(handle);

    /// <summary>
    /// Returns each item's cached value without reading the device. Unknown handles give an
    /// Undefined entry with UnknownHandle, so the output stays aligned position by position with
    /// the input.
    /// </summary>
    public ItemValueWithHandle[] GetDefinitions(ItemHandle[] handles) =>
        handles.Select(h => items.TryGetValue(h, out var item) ? item.ToValueWithHandle() : new ItemValueWithHandle(null, h, ItemDataType.Undefined, ErrorCode.UnknownHandle)).ToArray();

    public async Task<ItemDefinitionAndValue[]> ReadAllItemsAsync(IEnumerable<ItemDefinitionHandle> handles)
    {
        var values = new List<ItemDefinitionAndValue>();
        foreach (var handle in handles)
        {
            // Each definition is read from the device in turn. An unknown handle yields an
            // UnknownHandle entry instead of failing the whole read.
            var value = definitions.TryGetValue(handle, out var definition)
                ? await definition.ReadValueAsync().ConfigureAwait(false)
                : new ItemValue(null, ItemDataType.Undefined, ErrorCode.UnknownHandle);
            values.Add(new ItemDefinitionAndValue(handle, value));
        }
        return values.ToArray();
    }

    public async Task WriteValuesAsync(IEnumerable<ItemDefinitionAndValue> values)
    {
        foreach (var value in values)
        {
            // Writing stops at the first unknown handle or failed write, and the writes done
            // before it stay done.
            await (GetDefinition(value.Handle) ?? throw UnknownHandle()).WriteValueAsync(value.Value.DataType, value.Value.Value).ConfigureAwait(false);
        }
    }

    public async Task WriteValuesAsync(ItemValueWithHandle[] values)
    {
        foreach (var value in values)
        {
            // Item handles are resolved to their definitions, so writing through any item of a
            // definition updates the value that all its items share.
            await (GetDefinition(value.Handle) ?? throw UnknownHandle()).WriteValueAsync(value.DataType, value.Value).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the client's item groups, definitions and items.
    /// </summary>
    internal void CloseClient(ClientHandle client)
    {
        // The client's groups are closed first, which disposes their timers, and then the client's
        // definitions are removed together with their items.
        ItemGroups.CloseClient(client);
        RemoveDefinitions(definitions.Values.Where(d => d.Client == client).Select(d => d.Handle).ToArray(), client);
    }

    /// <summary>
    /// The exception message is the numeric UnknownHandle code, formatted in the invariant culture.
    /// </summary>
    private static InvalidOperationException UnknownHandle() => new(ErrorCode.UnknownHandle.Value.ToString(CultureInfo.InvariantCulture));
}
