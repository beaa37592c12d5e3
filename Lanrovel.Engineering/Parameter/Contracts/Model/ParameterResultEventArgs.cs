/*
 * Event arguments that carry one IParameterResult to handlers; the result is set at construction
 * and cannot be replaced.
 */
using System;

namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>Tells of a parameter that was read.</summary>
    public class ParameterResultEventArgs : EventArgs
    {
        public ParameterResultEventArgs(IParameterResult parameterResult)
        {
            this.ParameterResult = parameterResult;
        }

        public IParameterResult ParameterResult { get; }
    }
}
