using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceEcs.Strategies.FunctionExtensions
{
    /// <summary>The function strategies of the ECS family: the repository holds none.</summary>
    public class FunctionStrategyFactoryECS : FamilyFunctionStrategyFactory
    {
    }
}
