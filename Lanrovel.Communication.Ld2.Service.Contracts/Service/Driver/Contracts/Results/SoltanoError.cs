namespace Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;

/// <summary>
/// Error of a driver access; its value is the error code a client gets.
/// </summary>
public enum SoltanoError : uint
{
    None,
    ParameterNotFound,
    InvalidCast,
    NotConnected
}
