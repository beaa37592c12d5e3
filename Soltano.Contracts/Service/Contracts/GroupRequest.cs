using System;

namespace Soltano.Service.Contracts
{
    /// <summary> A request about one of the client's monitoring groups. </summary>
    [Serializable]
    public class GroupRequest : ClientRequest
    {
        public uint HandleGroup { get; set; }
    }
}
