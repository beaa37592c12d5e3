using System;

namespace Soltano.Service.Contracts
{
    /// <summary> RefreshTime in ms. </summary>
    [Serializable]
    public class SetMonitoringGroupRefreshTimeRequest : GroupRequest
    {
        public uint RefreshTime { get; set; }
    }
}
