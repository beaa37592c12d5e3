/*
 * Argument of RemoveMonitoringParameters: a list of monitored-parameter handles, null until set.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class RemoveMonitoringParametersRequest : GroupRequest
    {
        public List<uint> HandleMonitoringParameters { get; set; }
    }
}
