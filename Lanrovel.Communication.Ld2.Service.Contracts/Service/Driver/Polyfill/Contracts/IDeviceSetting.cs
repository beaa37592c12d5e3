using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;

/// <summary>
/// Describes a device type: the parameters to read, the expression over their values that tells a
/// match, and the block sizes (fixed when above 0, else computed by the expressions).
/// </summary>
public interface IDeviceSetting
{
    string DeviceType { get; }

    string BooleanExpression { get; }

    string MaxReadBlockSizeExpression { get; }

    string MaxWriteBlockSizeExpression { get; }

    ItemDataType BlockSizeDataType { get; }

    int MaxReadBlockSize { get; }

    int MaxWriteBlockSize { get; }

    IEnumerable<IParameterSetting> Parameters { get; }
}
