using System;

namespace Soltano.Service.Contracts
{
    /// <summary> The result of one connection of CloseConnections, with its request. </summary>
    [Serializable]
    public class CloseSingleConnectionResult : ServerResult
    {
        public CloseSingleConnectionResult(Error error, CloseConnectionRequest request) : base(error)
        {
            Request = request;
        }

        public CloseConnectionRequest Request { get; }
    }
}
