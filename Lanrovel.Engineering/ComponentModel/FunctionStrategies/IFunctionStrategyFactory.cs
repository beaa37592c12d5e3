namespace Engineering.ComponentModel.FunctionStrategies
{
    /// <summary>Provides function strategies for the contexts (devices) it serves.</summary>
    public interface IFunctionStrategyFactory
    {
        /// <summary>The strategy for the context, or null when this factory has none.</summary>
        TStrategyType GetFunctionStrategy<TStrategyType>(object context)
            where TStrategyType : class, IFunctionStrategy;
    }
}
