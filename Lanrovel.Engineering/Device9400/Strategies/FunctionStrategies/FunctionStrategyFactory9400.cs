using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.Device9400.Strategies.FunctionStrategies
{
    /// <summary>The function strategies of the 9400 family: the repository holds none.</summary>
    public class FunctionStrategyFactory9400 : FamilyFunctionStrategyFactory
    {
    }
}
