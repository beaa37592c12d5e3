/*
 * Argument of CloseChannel, naming the channel by the handle in HandleChannel.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class CloseChannelRequest : ClientRequest
    {
        public uint HandleChannel { get; set; }
    }
}
