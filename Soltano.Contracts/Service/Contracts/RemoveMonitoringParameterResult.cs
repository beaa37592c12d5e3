using System;

namespace Soltano.Service.Contracts
{
    /// <summary> The result of removing one monitoring entry (Handle). </summary>
    [Serializable]
    public class RemoveMonitoringParameterResult : ServerResult
    {
        public RemoveMonitoringParameterResult(uint handle, ServerResult result) : base(result)
        {
            Handle = handle;
        }

        public uint Handle { get; }
    }
}
