/*
 * Wraps one device parameter, addressed by index, subindex and data type, on the connection a
 * client created it for. Reads and writes call the connection synchronously and return completed
 * tasks.
 */
using System.Globalization;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

/// <summary>
/// A device parameter of a connection; each read, and each write by reading back, keeps the value as <see cref="LastValue"/>.
/// </summary>
public sealed class ItemDefinition(ItemDefinitionHandle handle, ItemDefinitionConfiguration configuration, IConnection connection, ClientHandle client) : IItemDefinition
{
    private readonly DrvParameter parameter = new(configuration.Index, configuration.SubIndex, configuration.DataType);

    public ItemDefinitionHandle Handle { get; } = handle;

    public ItemDefinitionInfo Info { get; } = new(handle, configuration.DataType, configuration.Index, configuration.SubIndex);

    public ClientHandle Client { get; } = client;

    public ItemValue? LastValue { get; private set; }

    public Task<ItemValue> ReadValueAsync()
    {
        var result = connection.Read(parameter);
        // The driver's error is carried as its numeric value in an ErrorCode. LastValue is
        // replaced even when the read reports an error.
        LastValue = new ItemValue(result.Value, Info.DataType, new ErrorCode((uint)result.Result.Error));
        return Task.FromResult(LastValue);
    }

    public Task WriteValueAsync(ItemDataType dataType, object? value)
    {
        var error = connection.Write(parameter, value);
        // A successful write is followed by a read-back, so the returned task and LastValue
        // reflect the device. A failed write throws, with the numeric error as the message.
        return error == SoltanoError.None ? ReadValueAsync() : throw new InvalidOperationException(((uint)error).ToString(CultureInfo.InvariantCulture));
    }
}
