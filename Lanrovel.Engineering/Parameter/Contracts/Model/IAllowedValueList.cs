using System.Collections.Generic;

namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>A value range given by its values, each with its text.</summary>
    public interface IAllowedValueList
    {
        IEnumerable<KeyValuePair<IParameterValue, string>> AllowedValues { get; }
    }
}
