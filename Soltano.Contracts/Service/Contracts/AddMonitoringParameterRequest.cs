/*
 * Argument of AddMonitoringParameter: a group request carrying one parameter to monitor.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class AddMonitoringParameterRequest : GroupRequest
    {
        public Parameter MonitoringParameter { get; set; }
    }
}
