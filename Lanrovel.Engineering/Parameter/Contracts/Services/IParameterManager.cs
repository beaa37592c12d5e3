using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Parameter.Contracts.Services
{
    /// <summary>
    /// The parameters of devices, and their values: read from and written to the device while it
    /// is connected, kept in the project while it is not.
    /// </summary>
    public interface IParameterManager
    {
        /// <summary>The parameter of the device, or null when its description has none of that id.</summary>
        IParameter GetParameter(IDevice device, ParameterId parameterId);

        ReadOnlyCollection<IParameter> GetParameters(IDevice device);

        IParameterResult Read(IParameter parameter);

        ReadOnlyCollection<IParameterResult> Read(IEnumerable<IParameter> parameters);

        /// <summary>A value given as value or, where that is null, as device value.</summary>
        IParameterValue CreateParameterValue(IParameter parameter, object value, object deviceValue = null);

        IParameterParseResult Parse(IParameter parameter, string text);

        IParameterResult Write(IParameterValue parameterValue);

        ReadOnlyCollection<IParameterResult> Write(IEnumerable<IParameterValue> parameterValues, ParameterValueDataSource dataSource);
    }
}
