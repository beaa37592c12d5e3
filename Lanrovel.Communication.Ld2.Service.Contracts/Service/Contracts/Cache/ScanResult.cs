namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// A device found on a channel; DeviceType is null when no device setting matches it.
/// </summary>
public sealed record ScanResult(string Address, string? DeviceType, int MaxReadBlockSize, int MaxWriteBlockSize)
{
    public Dictionary<string, object> ToDictionary()
    {
        var properties = new Dictionary<string, object> { [nameof(Address)] = Address };
        if (DeviceType != null)
        {
            properties[nameof(DeviceType)] = DeviceType;
            properties[nameof(MaxReadBlockSize)] = MaxReadBlockSize;
            properties[nameof(MaxWriteBlockSize)] = MaxWriteBlockSize;
        }
        return properties;
    }
}
