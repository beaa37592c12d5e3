using System;

namespace Soltano.Service.Contracts
{
    /// <summary> The entry handle a parameter got in its monitoring group, or the error. </summary>
    [Serializable]
    public class AddMonitoringParameterResult : HandleResult
    {
        public AddMonitoringParameterResult(Parameter parameter, HandleResult result) : base(result)
        {
            Parameter = parameter;
        }

        public Parameter Parameter { get; }
    }
}
