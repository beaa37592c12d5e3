namespace Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;

/// <summary>
/// Outcome of a driver access.
/// </summary>
public readonly record struct DrvResult(SoltanoError Error, SoltanoErrorCategory Category)
{
    public bool Success => Error == SoltanoError.None;

    public bool Failed => !Success;
}
