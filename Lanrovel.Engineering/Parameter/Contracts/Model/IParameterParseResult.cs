namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>The outcome of turning a text into a parameter value.</summary>
    public interface IParameterParseResult
    {
        IParameterValue Value { get; }

        bool Successful { get; }
    }
}
