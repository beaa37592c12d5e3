/*
 * Holds a list of monitoring results together with a PreRxItems counter, which start out empty and
 * at zero.
 */
using Soltano.Service.Contracts;
using System.Collections.Generic;

namespace Soltano.Service.Worker
{
    internal class MonitoringResultsPerGroup
    {
        public List<MonitoringParameterResult> Results;
        public uint PreRxItems;
        public MonitoringResultsPerGroup()
        {
            Results = new List<MonitoringParameterResult>();
            PreRxItems = 0;
        }
    }
}
