/*
 * Argument of OpenConnection: the channel handle and the id of the connection to open.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class OpenConnectionRequest : ClientRequest
    {
        public uint HandleChannel { get; set; }
        public string IdConnection { get; set; }
    }
}
