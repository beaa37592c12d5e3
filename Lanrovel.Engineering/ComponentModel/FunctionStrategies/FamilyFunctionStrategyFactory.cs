namespace Engineering.ComponentModel.FunctionStrategies
{
    /// <summary>
    /// The function-strategy factory of one device family. The base gives no strategy; a family
    /// whose strategies the repository holds overrides <see cref="GetFunctionStrategy{TStrategyType}"/>.
    /// </summary>
    public abstract class FamilyFunctionStrategyFactory : IFunctionStrategyFactory
    {
        public virtual TStrategyType GetFunctionStrategy<TStrategyType>(object context)
            where TStrategyType : class, IFunctionStrategy
        {
            return null;
        }
    }
}
