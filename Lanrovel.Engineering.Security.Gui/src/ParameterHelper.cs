using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Gui
{
    internal static class ParameterHelper
    {
        /// <summary>
        /// Resolved once when the class is first used and shared by all calls.
        /// </summary>
        private static IParameterManager ParameterManager { get; } = SystemManager.GetService<IParameterManager>();

        #region Methods
        
        /// <summary>
        /// Returns the ValidValue-String for a certain parameter.
        /// </summary>
        /// <param name="device">target device</param>
        /// <param name="parameterId">parameter id</param>
        /// <param name="parameterValue">parameter value</param>
        public static string GetAllowedValueText(IDevice device, ParameterId parameterId, int parameterValue)
        {
            // get the parameter
            IParameter parameter = ParameterManager.GetParameter(device, parameterId);

            // retrieve allowed values from parameter
            if (parameter?.Option is IAllowedValueList allowedValueList)
            {

                // search for the allowed value
                foreach (KeyValuePair<IParameterValue, string> allowedValue in allowedValueList.AllowedValues)
                {
                    // Keys are compared by parsing their string form, so non-integer keys never
                    // match; the first matching entry wins.
                    if (int.TryParse(allowedValue.Key.Value.ToString(), out int intValue) && intValue == parameterValue)
                        return allowedValue.Value;
                }
            }

            // Also returned when the parameter is missing or has no allowed-value list.
            return string.Empty;
        }
        
        #endregion
        
    }
}
