using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    /// <summary>
    /// The updates of a monitoring group. DataOverrun: more updates are queued; they are fetched
    /// with GetMonitoringUpdatesOverrunData.
    /// </summary>
    [Serializable]
    public class MonitoringResultWithOverrun : ServerResult
    {
        public MonitoringResultWithOverrun() { }

        public MonitoringResultWithOverrun(Error error) : base(error) { }

        public MonitoringResultWithOverrun(ServerResult result) : base(result) { }

        public List<MonitoringParameterResult> MonitoringResults { get; set; } = new List<MonitoringParameterResult>();
        public bool DataOverrun { get; set; }
    }
}
