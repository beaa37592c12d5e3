/*
 * Holds one parameter entry of a device setting: its expressions, variable name, order and result
 * behaviour, plus the index, subindex and data type that address it on the device.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill;

/// <summary>
/// A parameter setting as the device settings file holds it.
/// </summary>
public sealed class ParameterSetting : IParameterSetting
{
    public string BooleanExpression { get; set; } = "";

    public string ValueExpression { get; set; } = "";

    public string VariableName { get; set; } = "";

    public ItemDataType DataType { get; set; }

    public int OrderNumber { get; set; }

    public int Index { get; set; }

    public int SubIndex { get; set; }

    public ParameterResultBehaviour ResultBehaviour { get; set; }

    /// <summary>
    /// Only Index, SubIndex and DataType go into the DrvParameter that AdsDriver reads and writes
    /// with; the other fields take no part in device access.
    /// </summary>
    public DrvParameter GetParameter() => new(Index, SubIndex, DataType);
}
