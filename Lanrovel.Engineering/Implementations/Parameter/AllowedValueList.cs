/*
 * Wraps a parameter's pairs of allowed value and display text, exposing the given list as is, in
 * its order.
 */
using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.Parameter
{
    internal sealed class AllowedValueList : IAllowedValueList
    {
        public AllowedValueList(IList<KeyValuePair<IParameterValue, string>> allowedValues)
        {
            this.AllowedValues = allowedValues;
        }

        public IEnumerable<KeyValuePair<IParameterValue, string>> AllowedValues { get; }
    }
}
