/*
 * The state of the channel for one client. The state is fixed when the view is created, while
 * data-change pushes start enabled and can be switched off and on.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Service.Cache;

public sealed class ChannelView(ChannelStateMode state) : IChannelView
{
    public ChannelStateMode State { get; } = state;

    public bool DataChangedEventsEnabled { get; set; } = true;
}
