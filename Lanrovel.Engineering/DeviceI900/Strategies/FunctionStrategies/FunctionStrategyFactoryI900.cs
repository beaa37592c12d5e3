using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceI900.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the I900 family: the repository holds none.</summary>
    public class FunctionStrategyFactoryI900 : FamilyFunctionStrategyFactory
    {
    }
}
