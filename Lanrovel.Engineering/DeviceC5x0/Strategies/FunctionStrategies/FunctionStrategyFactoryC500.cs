using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceC5x0.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the C500 family: the repository holds none.</summary>
    public class FunctionStrategyFactoryC500 : FamilyFunctionStrategyFactory
    {
    }
}
