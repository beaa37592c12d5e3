/*
 * Argument of OpenChannel, naming the driver by its id string.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class OpenChannelRequest : ClientRequest
    {
        public string IdDriver { get; set; }
    }
}
