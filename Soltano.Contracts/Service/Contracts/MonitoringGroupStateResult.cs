/*
 * Answers GetMonitoringGroupState with whether the group is active; built from an error, IsActive
 * stays false.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class MonitoringGroupStateResult : ServerResult
    {
        public MonitoringGroupStateResult(bool isActive)
        {
            IsActive = isActive;
        }

        public MonitoringGroupStateResult(Error error) : base(error) { }

        public MonitoringGroupStateResult(ServerResult result) : base(result) { }

        public bool IsActive { get; }
    }
}
