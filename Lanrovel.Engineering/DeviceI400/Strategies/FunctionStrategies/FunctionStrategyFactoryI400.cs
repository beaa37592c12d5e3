using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceI400.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the I400 family: the repository holds none.</summary>
    public class FunctionStrategyFactoryI400 : FamilyFunctionStrategyFactory
    {
    }
}
