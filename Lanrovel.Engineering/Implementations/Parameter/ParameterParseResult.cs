/*
 * Carries a parsed value; parsing counts as successful only when the value exists and is valid.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.Parameter
{
    internal sealed class ParameterParseResult : IParameterParseResult
    {
        public ParameterParseResult(IParameterValue value)
        {
            this.Value = value;
        }

        public IParameterValue Value { get; }

        public bool Successful => this.Value != null && this.Value.IsValid;
    }
}
