namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// Handle of a connection of a channel.
/// </summary>
public readonly record struct ConnectionHandle(int Value);
