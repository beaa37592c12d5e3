using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.Device8200.Strategies.FunctionExtensions
{
    /// <summary>The function strategies of the 8200 family: the repository holds none.</summary>
    public class FunctionStrategyFactory8200 : FamilyFunctionStrategyFactory
    {
    }
}
