/*
 * Argument of SetMonitoringGroupState, carrying the IsActive flag to set on the group.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class SetMonitoringGroupStateRequest : GroupRequest
    {
        public bool IsActive { get; set; }
    }
}
