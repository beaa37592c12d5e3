using System;
using System.Linq;
using Lanrovel.Model.Device;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Gui.CompareParameterSet;
using Lanrovel.Engineering.DeviceI500.Strategies;
using Lanrovel.AddIn.EASYStarter.DeviceI500.FunctionExtensions;

namespace Lanrovel.AddIn.EASYStarter.DeviceI500.FunctionExtensions
{
    internal class FunctionStrategyFactory : IFunctionStrategyFactory
    {
        /// <summary>
        /// Implementation from IFunctionStrategyFactory: Get function strategy for the specified context.
        /// </summary>
        /// <typeparam name="TStrategyType">Type of requested function strategy. The own type will be returned in case of match.</typeparam>
        /// <param name="context">Context object to determine function strategy for. Usually ITreeElement, IItemType or IElement object.</param>
        /// <returns>Working result, otherwise null.</returns>
        public TStrategyType GetFunctionStrategy<TStrategyType>(object context) where TStrategyType : class, IFunctionStrategy
        {
            // Both the i500 and the i500 Motec qualify here, whereas the add-in pages are limited
            // to i500.
            if(context.Isi500() || context.Isi500Motec())
            {
                // The type check uses exact equality, so a request for any other type, including a
                // base or derived interface, falls through to null.
                if (typeof(TStrategyType) == typeof(IParameterCompareListController))
                {
                    ParCompareListController parCompareListController = new ParCompareListController();
                    // The context is set before the object is returned so the strategy can work
                    // against the device it was requested for.
                    parCompareListController.Context = context;
                    return parCompareListController as TStrategyType;
                }
                if (typeof(TStrategyType) == typeof(ICompareParameterSetExtension))
                {
                    CompareParameterSetExtension compareParameterSetExtension = new CompareParameterSetExtension();
                    compareParameterSetExtension.Context = context;
                    return compareParameterSetExtension as TStrategyType;
                }
            }
            // Null tells the strategy manager that this factory has nothing for the requested type
            // or context.
            return null;
        }
    }
}
