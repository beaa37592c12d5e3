using System;

namespace Soltano.Service.Contracts
{
    /// <summary> RefreshTime in ms. </summary>
    [Serializable]
    public class CreateMonitoringGroupRequest : ClientRequest
    {
        public uint RefreshTime { get; set; }
    }
}
