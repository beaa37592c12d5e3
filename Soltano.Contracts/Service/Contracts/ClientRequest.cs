using System;

namespace Soltano.Service.Contracts
{
    /// <summary> A request of a registered client. </summary>
    [Serializable]
    public class ClientRequest
    {
        public uint HandleClient { get; set; }
    }
}
