namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// State of a channel for a client; the values are those of the protocol's channel state type.
/// </summary>
public enum ChannelStateMode
{
    Undefined,
    Closed,
    Operational,
    Open,
    Disposed
}
