/*
 * Composite format strings for the log and ToString texts of device identification. Each {n}
 * placeholder takes the n-th format argument.
 */
namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Resources;

/// <summary>
/// Texts of the device identification.
/// </summary>
public static class TextData
{
    public const string ToStringDeviceFunction = "Device function of {0}";
    public const string DeviceFunctionGetIsDevice = "Testing {0} parameters";
    public const string DeviceFunctionReadParameter = "{0} read, success {1}, value {2}";
    public const string DeviceFunctionTestParameter = "Parameter test: {0}";
    public const string DeviceFunctionNoBooleanExpression = "No boolean expression: no match";
    public const string DeviceFunctionBooleanExpression = "Boolean expression: {0}";
    public const string ToStringDeviceFunctionResult = "Match {0}: {1}";
    /// <summary>
    /// {0:X4} prints the first argument as at least four upper-case hex digits, so 300 prints as
    /// 0x012C.
    /// </summary>
    public const string ToStringParameterFunction = "Parameter 0x{0:X4}:{1} ({2})";
}
