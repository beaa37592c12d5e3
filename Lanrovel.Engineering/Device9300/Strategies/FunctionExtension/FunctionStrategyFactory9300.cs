using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.Device9300.Strategies.FunctionExtension
{
    /// <summary>The function strategies of the 9300 family: the repository holds none.</summary>
    public class FunctionStrategyFactory9300 : FamilyFunctionStrategyFactory
    {
    }
}
