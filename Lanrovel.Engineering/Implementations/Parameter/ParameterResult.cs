/*
 * The outcome of one read or write: any non-null error object means an error. The value may still
 * be set alongside an error, as for a rejected write.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.Parameter
{
    internal sealed class ParameterResult : IParameterResult
    {
        public ParameterResult(IParameter parameter, IParameterValue parameterValue, object error)
        {
            this.Parameter = parameter;
            this.ParameterValue = parameterValue;
            this.Error = error;
        }

        public IParameter Parameter { get; }

        public IParameterValue ParameterValue { get; }

        public object Error { get; }

        public bool HasError => this.Error != null;
    }
}
