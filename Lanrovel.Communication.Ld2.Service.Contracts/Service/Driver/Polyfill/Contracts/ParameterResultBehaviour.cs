namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;

/// <summary>
/// How a parameter's test expression counts: a true result is a success, or it leaves the device unknown.
/// </summary>
public enum ParameterResultBehaviour
{
    SuccessIsOk,
    SuccessIsFail
}
