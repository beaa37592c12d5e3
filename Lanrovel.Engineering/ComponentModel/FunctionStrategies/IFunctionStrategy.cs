namespace Engineering.ComponentModel.FunctionStrategies
{
    /// <summary>A device function that a function strategy factory provides for a context.</summary>
    public interface IFunctionStrategy
    {
    }
}
