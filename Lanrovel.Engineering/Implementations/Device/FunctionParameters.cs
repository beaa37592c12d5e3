using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Lxd.Code;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// The parameters through which a device offers a function: the first code of the parameter group
    /// of the function's name in its description (e.g. "ControllerInhibit").
    /// </summary>
    public static class FunctionParameters
    {
        /// <summary>The function's parameter; null where the description names none.</summary>
        public static IParameter Get(IDevice device, string function)
        {
            LXDCodeRef code = SystemManager.GetService<ILxdDescriptionManager>().GetLxd(device)?.ParameterGroupList?.GetParameterGroup(function)?.Codes.FirstOrDefault();
            return code == null ? null : SystemManager.GetService<IParameterManager>().GetParameter(device, new CodeId(code.Number, code.SubCode));
        }

        /// <summary>Writes the number to the function's parameter; the error, or null.</summary>
        public static object Write(IDevice device, string function, int value)
        {
            IParameter parameter = Get(device, function);
            if (parameter == null)
            {
                return function + ": the device has no such function";
            }

            IParameterManager parameterManager = SystemManager.GetService<IParameterManager>();
            return parameterManager.Write(parameterManager.CreateParameterValue(parameter, value)).Error;
        }
    }
}
