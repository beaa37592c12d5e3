/*
 * The outcome of testing one parameter: success, fail, or unknown.
 */
namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;

public enum ParameterTestResult
{
    Success,
    Fail,
    Unknown
}
