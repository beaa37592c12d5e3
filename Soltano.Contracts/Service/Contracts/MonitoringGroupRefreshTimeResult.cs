/*
 * Answers GetMonitoringGroupRefreshTime with the refresh time in ms, or an error; the error
 * constructors leave RefreshTime at 0, so check the error first.
 */
using System;

namespace Soltano.Service.Contracts
{
    /// <summary> RefreshTime in ms. </summary>
    [Serializable]
    public class MonitoringGroupRefreshTimeResult : ServerResult
    {
        public MonitoringGroupRefreshTimeResult(uint refreshTime)
        {
            RefreshTime = refreshTime;
        }

        public MonitoringGroupRefreshTimeResult(Error error) : base(error) { }

        public MonitoringGroupRefreshTimeResult(ServerResult result) : base(result) { }

        public uint RefreshTime { get; }
    }
}
