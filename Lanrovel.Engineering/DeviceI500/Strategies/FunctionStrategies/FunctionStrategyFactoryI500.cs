using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceI500.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the I500 family: the repository holds none.</summary>
    public class FunctionStrategyFactoryI500 : FamilyFunctionStrategyFactory
    {
    }
}
