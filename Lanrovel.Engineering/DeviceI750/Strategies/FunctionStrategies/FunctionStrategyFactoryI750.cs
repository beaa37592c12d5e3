using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceI750.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the I750 family: the repository holds none.</summary>
    public class FunctionStrategyFactoryI750 : FamilyFunctionStrategyFactory
    {
    }
}
