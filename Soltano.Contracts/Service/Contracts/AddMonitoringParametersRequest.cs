/*
 * Argument of AddMonitoringParameters: a group request with a parameter list, null until set.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class AddMonitoringParametersRequest : GroupRequest
    {
        public List<Parameter> MonitoringParameters { get; set; }
    }
}
