using System.Collections.Generic;

namespace Engineering.ComponentModel.FunctionStrategies
{
    /// <summary>
    /// Asks the registered factories, in the order of registration, for a function strategy.
    /// </summary>
    public class FunctionStrategyManager
    {
        private readonly List<IFunctionStrategyFactory> factories = new List<IFunctionStrategyFactory>();

        public void RegisterFunctionStrategyFactory(IFunctionStrategyFactory factory)
        {
            lock (this.factories)
            {
                this.factories.Add(factory);
            }
        }

        /// <summary>The first strategy a factory gives for the context, or null.</summary>
        public TStrategyType GetFunctionStrategy<TStrategyType>(object context)
            where TStrategyType : class, IFunctionStrategy
        {
            lock (this.factories)
            {
                foreach (IFunctionStrategyFactory factory in this.factories)
                {
                    TStrategyType strategy = factory.GetFunctionStrategy<TStrategyType>(context);
                    if (strategy != null)
                    {
                        return strategy;
                    }
                }
            }

            return null;
        }
    }
}
