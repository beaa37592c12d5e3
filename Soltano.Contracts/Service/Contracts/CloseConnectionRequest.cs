/*
 * Argument of CloseConnection, naming the connection by its handle.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class CloseConnectionRequest : ClientRequest
    {
        public uint HandleConnection { get; set; }
    }
}
