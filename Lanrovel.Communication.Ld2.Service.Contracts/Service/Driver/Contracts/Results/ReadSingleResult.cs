namespace Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;

/// <summary>
/// Result of reading one parameter: its value, or the error.
/// </summary>
public sealed class ReadSingleResult
{
    public ReadSingleResult(DrvParameter parameter, object? value, bool isFinal)
    {
        Parameter = parameter;
        Value = value;
        IsFinal = isFinal;
    }

    public ReadSingleResult(DrvParameter parameter, SoltanoError error, SoltanoErrorCategory category, bool isFinal)
    {
        Parameter = parameter;
        Result = new DrvResult(error, category);
        IsFinal = isFinal;
    }

    public DrvParameter Parameter { get; }

    public object? Value { get; }

    public DrvResult Result { get; }

    /// <summary>
    /// True when the result is complete and no further read follows.
    /// </summary>
    public bool IsFinal { get; }
}
