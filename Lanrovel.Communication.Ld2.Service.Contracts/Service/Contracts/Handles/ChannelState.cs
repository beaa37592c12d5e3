using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// A channel's state and what changed.
/// </summary>
public sealed record ChannelState(ChannelStateMode Mode, ChannelStateChangeEventType EventType);
