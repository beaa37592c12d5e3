using Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

/// <summary>
/// A connection to one device; it is open while any client holds it open.
/// </summary>
public interface IConnection
{
    Task<bool> OpenAsync(ClientHandle client);

    void Close(ClientHandle client);

    /// <summary>
    /// The device's file access; null when the device has no file system.
    /// </summary>
    IDeviceFileAccessProvider? GetFileAccess();

    ReadSingleResult Read(DrvParameter parameter);

    SoltanoError Write(DrvParameter parameter, object? value);
}
