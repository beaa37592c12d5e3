/*
 * Argument of RemoveMonitoringParameter, naming the monitored parameter by its handle.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class RemoveMonitoringParameterRequest : GroupRequest
    {
        public uint HandleMonitoringParameter { get; set; }
    }
}
