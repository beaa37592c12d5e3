using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// An item of a definition; Value is the definition's last read value.
/// </summary>
public interface IItem
{
    ItemHandle Handle { get; }

    IItemDefinition Definition { get; }

    ItemValue Value { get; }
}
