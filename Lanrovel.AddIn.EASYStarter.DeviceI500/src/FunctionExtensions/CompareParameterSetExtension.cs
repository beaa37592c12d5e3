using System.Linq;
using Lanrovel.Gui.CompareParameterSet;
using Engineering.ComponentModel.FunctionStrategies;


namespace Lanrovel.AddIn.EASYStarter.DeviceI500.FunctionExtensions
{
    public class CompareParameterSetExtension : ICompareParameterSetExtension
    {
        /// <summary>
        /// Initialize from the input device to call output interfaces. Caller knows the device type from provideStrategy call already.
        /// </summary>
        public object Context 
        {
            get;
            set;
        }
        /// <summary>
        /// Create a parameter compare list controller.
        /// </summary>
        public IParameterCompareListController GetParameterCompareListController()
        {
            // The controller made here gets the Context, like the one FunctionStrategyFactory
            // creates for the same interface.
            return new ParCompareListController { Context = Context };
        }
    }
}
