using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// The item definitions, items and item groups of a channel. An unknown handle reads as an
/// <see cref="ErrorCode.UnknownHandle"/> value, and throws on a write with that code as message.
/// </summary>
public interface IItemCache
{
    IItemGroups ItemGroups { get; }

    /// <summary>
    /// True while any client holds definitions, items or item groups.
    /// </summary>
    bool IsAnyClientConnected { get; }

    IItemDefinition[] CreateDefinitions(IConnection connection, ClientHandle client, ItemDefinitionConfiguration[] configurations);

    void RemoveDefinitions(ItemDefinitionHandle[] handles, ClientHandle client);

    /// <summary>
    /// One item for each known definition, with its value read, assigned to the group when it exists.
    /// </summary>
    Task<IItem[]> CreateItemsAsync(ItemDefinitionHandle[] definitions, ItemGroupHandle group, ClientHandle client);

    void RemoveItems(ItemHandle[] handles);

    IItemDefinition? GetDefinition(ItemHandle handle);

    IItemDefinition? GetDefinition(ItemDefinitionHandle handle);

    /// <summary>
    /// The items' last read values.
    /// </summary>
    ItemValueWithHandle[] GetDefinitions(ItemHandle[] handles);

    /// <summary>
    /// Reads the definitions' values from the devices.
    /// </summary>
    Task<ItemDefinitionAndValue[]> ReadAllItemsAsync(IEnumerable<ItemDefinitionHandle> handles);

    Task WriteValuesAsync(IEnumerable<ItemDefinitionAndValue> values);

    Task WriteValuesAsync(ItemValueWithHandle[] values);
}
