using System;

namespace Soltano.Service.Contracts
{
    /// <summary> PreRxItemsCnt: the count of items the client has received from the group so far. </summary>
    [Serializable]
    public class GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt : GroupRequest
    {
        public uint PreRxItemsCnt { get; set; }
    }
}
