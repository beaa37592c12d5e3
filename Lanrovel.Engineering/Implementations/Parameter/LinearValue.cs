/*
 * Holds the upper limit of a parameter's range, or null when the range has none.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.Parameter
{
    internal sealed class LinearValue : ILinearValue
    {
        public LinearValue(IParameterValue highLimit)
        {
            this.HighLimit = highLimit;
        }

        public IParameterValue HighLimit { get; }
    }
}
