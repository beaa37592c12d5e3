using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceI700.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the I700 family: the repository holds none.</summary>
    public class FunctionStrategyFactoryI700 : FamilyFunctionStrategyFactory
    {
    }
}
