/*
 * The outcome of a driver command: it succeeded, or the driver does not support it.
 */
namespace Lanrovel.Communication.Ld2.Shared.Contracts;

public enum DriverCommandResult
{
    Success,
    NotSupported
}
