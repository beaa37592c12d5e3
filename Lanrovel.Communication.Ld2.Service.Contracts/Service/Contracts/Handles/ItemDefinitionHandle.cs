namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// Handle of an item definition.
/// </summary>
public readonly record struct ItemDefinitionHandle(int Value);
