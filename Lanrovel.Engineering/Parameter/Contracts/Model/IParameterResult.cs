namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>The outcome of reading or writing one parameter.</summary>
    public interface IParameterResult
    {
        IParameter Parameter { get; }

        /// <summary>The value read or written; null when reading failed.</summary>
        IParameterValue ParameterValue { get; }

        object Error { get; }

        bool HasError { get; }
    }
}
