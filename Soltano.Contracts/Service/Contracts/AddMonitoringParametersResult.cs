/*
 * Answers AddMonitoringParameters with an overall error and the per-parameter results. Results
 * starts as an empty list; the list constructor replaces it with the given one, which may be null.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class AddMonitoringParametersResult : ServerResult
    {
        public AddMonitoringParametersResult(ServerResult result) : base(result) { }

        public AddMonitoringParametersResult(Error error) : base(error) { }

        public AddMonitoringParametersResult(List<AddMonitoringParameterResult> results, Error error) : base(error)
        {
            Results = results;
        }

        public List<AddMonitoringParameterResult> Results { get; } = new List<AddMonitoringParameterResult>();
    }
}
