namespace Lanrovel.Gui.CompareParameterSet
{
    /// <summary>The parameter compare list of a device.</summary>
    public class ParCompareListController : IParameterCompareListController
    {
        /// <summary>The device whose parameter sets are compared.</summary>
        public object Context { get; set; }
    }
}
