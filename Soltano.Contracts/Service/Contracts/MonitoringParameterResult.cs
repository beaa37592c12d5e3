using System;

namespace Soltano.Service.Contracts
{
    /// <summary> The latest value of a monitoring entry (Handle), read at TimeStamp. </summary>
    [Serializable]
    public class MonitoringParameterResult : ServerResult
    {
        public MonitoringParameterResult(uint handle, ReadParameterResult result, DateTime timeStamp) : base(result)
        {
            Handle = handle;
            Parameter = result.Parameter;
            Value = result.Value;
            TimeStamp = timeStamp;
        }

        public uint Handle { get; }
        public Parameter Parameter { get; }
        public object Value { get; }
        public DateTime TimeStamp { get; }
    }
}
