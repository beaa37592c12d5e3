/*
 * Answers RemoveMonitoringParameters with an overall error and the per-parameter results. Results
 * starts as an empty list; the list constructor replaces it with the given one, which may be null.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class RemoveMonitoringParametersResult : ServerResult
    {
        public RemoveMonitoringParametersResult(ServerResult result) : base(result) { }

        public RemoveMonitoringParametersResult(Error error) : base(error) { }

        public RemoveMonitoringParametersResult(List<RemoveMonitoringParameterResult> results, Error error) : base(error)
        {
            Results = results;
        }

        public List<RemoveMonitoringParameterResult> Results { get; } = new List<RemoveMonitoringParameterResult>();
    }
}
