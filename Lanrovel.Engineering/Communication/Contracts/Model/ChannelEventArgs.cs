using System;

namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>Tells of a change on a channel, such as its state.</summary>
    public class ChannelEventArgs : EventArgs
    {
        public ChannelEventArgs(IChannel channel)
        {
            this.Channel = channel;
        }

        public IChannel Channel { get; }
    }
}
