namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// Handle of a channel.
/// </summary>
public readonly record struct ChannelHandle(int Value);
