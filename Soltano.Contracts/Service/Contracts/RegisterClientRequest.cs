using System;

namespace Soltano.Service.Contracts
{
    /// <summary> TimeoutLifetime: ms without a call after which the client is dropped; 0 means 2000 ms, with pings simulated by the service. </summary>
    [Serializable]
    public class RegisterClientRequest : ClientRequest
    {
        public string ClientId { get; set; }
        public uint TimeoutLifetime { get; set; }
    }
}
