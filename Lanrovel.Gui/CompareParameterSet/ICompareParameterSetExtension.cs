using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Gui.CompareParameterSet
{
    /// <summary>The parameter-set comparison a device family offers.</summary>
    public interface ICompareParameterSetExtension : IFunctionStrategy
    {
        /// <summary>The device the comparison is for.</summary>
        object Context { get; set; }

        IParameterCompareListController GetParameterCompareListController();
    }
}
