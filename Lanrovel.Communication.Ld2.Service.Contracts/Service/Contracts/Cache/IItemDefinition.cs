using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// A parameter of a connection's device, as a client defined it.
/// </summary>
public interface IItemDefinition
{
    ItemDefinitionHandle Handle { get; }

    ItemDefinitionInfo Info { get; }

    Task<ItemValue> ReadValueAsync();

    /// <summary>
    /// Writes the value; an error throws, with the error code as message.
    /// </summary>
    Task WriteValueAsync(ItemDataType dataType, object? value);
}
