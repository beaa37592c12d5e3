/*
 * Supplies the 8400 family's error-reset strategy and factory-settings extension for a device
 * context. It answers null when the context is not an 8400 device or when another strategy type is
 * asked for.
 */
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.Device.Contracts.FunctionStrategies;
using Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings;
using Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the 8400 family: the error reset and the factory settings.</summary>
    public class FunctionStrategyFactory8400 : FamilyFunctionStrategyFactory
    {
        public override TStrategyType GetFunctionStrategy<TStrategyType>(object context)
        {
            // A context that is not an IDevice reaches Is8400 as null.
            if (!EncodedTypeEquator8400.Is8400(context as IDevice))
            {
                return null;
            }

            // The type is compared exactly, so a request for a derived or related interface gets
            // null.
            if (typeof(TStrategyType) == typeof(IResetErrorFunctionStrategy))
            {
                // The context is handed on to the strategy, which works on that device.
                return new ResetErrorStrategy() { Context = context } as TStrategyType;
            }

            if (typeof(TStrategyType) == typeof(IFactorySettingsFunctionExtension))
            {
                return new FactorySettingsFunctionExtension8400() { Context = context } as TStrategyType;
            }

            return null;
        }
    }
}
