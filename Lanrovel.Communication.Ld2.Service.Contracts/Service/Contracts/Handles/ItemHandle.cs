namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// Handle of an item.
/// </summary>
public readonly record struct ItemHandle(int Value);
