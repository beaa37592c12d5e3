/*
 * A client's use of an item definition inside the item cache. Its value is the definition's last
 * read, which every item on the same definition shares, while Reported records for this item alone
 * what was last pushed.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

public sealed class Item(ItemHandle handle, ItemDefinition definition) : IItem
{
    public ItemHandle Handle { get; } = handle;

    public ItemDefinition Definition { get; } = definition;

    IItemDefinition IItem.Definition => Definition;

    /// <summary>
    /// Relies on the definition having been read at least once, which CreateItemsAsync does before
    /// it creates an item.
    /// </summary>
    public ItemValue Value => Definition.LastValue!;

    /// <summary>
    /// The value last pushed to the client as a data change.
    /// </summary>
    public ItemValue? Reported { get; set; }

    public ItemValueWithHandle ToValueWithHandle() => new(Value.Value, Handle, Value.DataType, Value.Error);
}
