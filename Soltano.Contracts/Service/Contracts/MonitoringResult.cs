using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltano.Service.Contracts
{
    /// <summary> The updates of a monitoring group, as the older contract returns them. </summary>
    [Serializable]
    public class MonitoringResult
    {
        public MonitoringResult(IEnumerable<MonitoringParameterResult> monitoringResults)
        {
            MonitoringResults = monitoringResults?.ToList();
        }

        public List<MonitoringParameterResult> MonitoringResults { get; }
    }
}
