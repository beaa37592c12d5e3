using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Gui.CompareParameterSet
{
    /// <summary>The function that lists the differences of two parameter sets of a device.</summary>
    public interface IParameterCompareListController : IFunctionStrategy
    {
    }
}
