/*
 * The identity of a channel: its id, the name shown for it, and its handle.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

public sealed record ChannelInfo(string Id, string DisplayName, ChannelHandle Handle);
