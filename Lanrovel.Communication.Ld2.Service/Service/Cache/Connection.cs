using System.Collections.Concurrent;
using Ld2Devices;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Devices.FileAccess;
using Lanrovel.Communication.Ld2.Service.Driver;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Compiled;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

/// <summary>
/// A connection to the device at an address of the channel's bus. Opening identifies the device; its
/// parameters and files are reachable while any client holds the connection open.
/// </summary>
public sealed class Connection : IConnection
{
    /// <summary>
    /// Block size of file reads when the device setting gives none.
    /// </summary>
    public const int DefaultBlockSize = 1024;

    private readonly ConcurrentDictionary<ClientHandle, bool> openBy = new();
    private readonly ChannelCacheEntry channel;
    private readonly Device? device;
    private readonly DeviceFileAccessProvider? fileAccess;

    public Connection(ConnectionHandle handle, string address, ChannelCacheEntry channel)
    {
        this.channel = channel;
        device = channel.Bus.Find(address);
        Info = new ConnectionInfo(handle, address, device?.Files != null);
        fileAccess = device?.Files == null ? null : new DeviceFileAccessProvider(this, device.Files);
    }

    public ConnectionInfo Info { get; }

    public bool IsOpen => !openBy.IsEmpty;

    /// <summary>
    /// The device setting that matched the device when it was last opened.
    /// </summary>
    public DeviceFunctionResult? Identification { get; private set; }

    public int ReadBlockSize => Identification is { MaxReadBlockSize: > 0 } result ? result.MaxReadBlockSize : DefaultBlockSize;

    /// <summary>
    /// Opens the connection for the client; false when no device is at the address. The device counts as
    /// exchanged when it is identified as another type than at the last opening.
    /// </summary>
    public async Task<bool> OpenAsync(ClientHandle client)
    {
        if (device == null)
        {
            return false;
        }
        var found = await channel.IdentifyAsync(device).ConfigureAwait(false);
        var exchanged = Identification != null && found?.DeviceType != Identification.DeviceType;
        Identification = found;
        openBy[client] = true;
        await channel.Push.OnConnectionChange(client, channel.Info.Handle, Info.Handle, new ConnectionState(true, exchanged)).ConfigureAwait(false);
        return true;
    }

    public void Close(ClientHandle client)
    {
        if (openBy.TryRemove(client, out _))
        {
            _ = channel.Push.OnConnectionChange(client, channel.Info.Handle, Info.Handle, new ConnectionState(false, false));
        }
    }

    public IDeviceFileAccessProvider? GetFileAccess() => fileAccess;

    public ReadSingleResult Read(DrvParameter parameter) => AdsDriver.Read(IsOpen ? device : null, parameter);

    public SoltanoError Write(DrvParameter parameter, object? value) => AdsDriver.Write(IsOpen ? device : null, parameter, value);
}
