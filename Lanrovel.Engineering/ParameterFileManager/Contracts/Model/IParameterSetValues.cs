using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Engineering.ParameterFileManager.Contracts.Model
{
    /// <summary>One parameter set of a file: its valid values, those the device refuses, and those of parameters it lacks.</summary>
    public interface IParameterSetValues
    {
        /// <summary>The set's number, from 1.</summary>
        int Number { get; }

        IEnumerable<IParameterValue> ValidParameterValues { get; }

        IEnumerable<IParameterValue> InvalidParameterValues { get; }

        /// <summary>The values (as text) of ids the device has no parameter for.</summary>
        IEnumerable<KeyValuePair<ParameterId, object>> UnknownParameterValues { get; }
    }
}
