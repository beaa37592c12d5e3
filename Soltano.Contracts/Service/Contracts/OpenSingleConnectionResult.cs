using System;

namespace Soltano.Service.Contracts
{
    /// <summary> The result of one connection of OpenConnections, with its request. </summary>
    [Serializable]
    public class OpenSingleConnectionResult : HandleResult
    {
        public OpenSingleConnectionResult(HandleResult result, OpenConnectionRequest request) : base(result)
        {
            Request = request;
        }

        public OpenConnectionRequest Request { get; }
    }
}
