namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// Handle of an item group.
/// </summary>
public readonly record struct ItemGroupHandle(int Value);
