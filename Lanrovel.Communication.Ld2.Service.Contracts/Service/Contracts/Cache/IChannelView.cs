/*
 * One client's view of a channel: the channel's state mode, and whether item data changes are
 * pushed to that client.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

public interface IChannelView
{
    ChannelStateMode State { get; }

    bool DataChangedEventsEnabled { get; set; }
}
