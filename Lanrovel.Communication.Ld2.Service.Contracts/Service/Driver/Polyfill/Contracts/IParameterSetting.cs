using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;

/// <summary>
/// One parameter a device setting reads: where it is, its type, the name expressions give its value,
/// an optional value transform and an optional test.
/// </summary>
public interface IParameterSetting
{
    string BooleanExpression { get; }

    string ValueExpression { get; }

    string VariableName { get; }

    ItemDataType DataType { get; }

    int OrderNumber { get; }

    int Index { get; }

    int SubIndex { get; }

    ParameterResultBehaviour ResultBehaviour { get; }

    DrvParameter GetParameter();
}
