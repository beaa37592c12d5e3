/*
 * Represents one channel: its device bus, the identification functions built from the device
 * settings, the per-client views, and the item and connection caches it creates and owns. Opening,
 * closing and reconfiguring push channel-state messages to the affected clients through Push.
 * ScanAsync walks every device on the bus and asks IdentifyAsync, which tries each device function
 * in settings order and returns the first match. Settings are stored once per channel and are
 * shared by all clients.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Ld2Devices;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Compiled;
using Lanrovel.Communication.Ld2.Shared.Contracts;
using Lanrovel.Logging;
using Lanrovel.Logging.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

/// <summary>
/// A channel over a bus of devices, which it identifies with the device settings.
/// </summary>
public sealed class ChannelCacheEntry : IChannelCacheEntry
{
    /// <summary>
    /// Holds one view per client that has the channel open. GetView treats a client without an
    /// entry as closed.
    /// </summary>
    private readonly ConcurrentDictionary<ClientHandle, ChannelView> views = new();
    private readonly DeviceFunction[] deviceFunctions;
    private readonly ILog log;

    public ChannelCacheEntry(ChannelInfo info, DeviceBus bus, IEnumerable<IDeviceSetting> deviceSettings, PushMessages push, ILog log)
    {
        Info = info;
        Bus = bus;
        Push = push;
        this.log = log;
        // The device functions are built once, in settings order, and IdentifyAsync tries them in
        // that same order.
        deviceFunctions = deviceSettings.Select(s => new DeviceFunction(s, log)).ToArray();
        // Both caches receive this entry, so they can reach the bus, the push messages and each
        // other through it.
        ItemCache = new ItemCache(this, log);
        ConnectionCache = new ConnectionCache(this);
    }

    public ChannelInfo Info { get; }

    public DeviceBus Bus { get; }

    public PushMessages Push { get; }

    public ItemCache ItemCache { get; }

    public ConnectionCache ConnectionCache { get; }

    /// <summary>
    /// The settings the clients configured.
    /// </summary>
    public ConcurrentDictionary<string, object> Settings { get; } = new();

    IItemCache IChannelCacheEntry.ItemCache => ItemCache;

    IConnectionCache IChannelCacheEntry.ConnectionCache => ConnectionCache;

    public async Task<IChannelView> OpenClientAsync(ClientHandle client)
    {
        // GetOrAdd makes opening repeatable: a client that opens the channel twice keeps its
        // existing view, including its DataChangedEventsEnabled choice, yet still gets another
        // StateChanged push.
        var view = views.GetOrAdd(client, _ => new ChannelView(ChannelStateMode.Operational));
        await Push.OnChannelChange(client, Info.Handle, new ChannelState(view.State, ChannelStateChangeEventType.StateChanged)).ConfigureAwait(false);
        return view;
    }

    public async Task CloseClientAsync(ClientHandle client, string reason)
    {
        // Items and connections are released even when the client has no view, so cleanup also
        // covers a client that never opened the channel.
        ItemCache.CloseClient(client);
        ConnectionCache.CloseClient(client);
        // Only the call that actually removes the view logs and pushes Closed, so closing twice
        // pushes only once.
        if (views.TryRemove(client, out _))
        {
            log.Info(this).Text("Client {0}: {1}", client.Value, reason).Write();
            await Push.OnChannelChange(client, Info.Handle, new ChannelState(ChannelStateMode.Closed, ChannelStateChangeEventType.StateChanged)).ConfigureAwait(false);
        }
    }

    public Task Configure(Dictionary<string, object> settings)
    {
        // Settings are merged: keys in the argument overwrite existing ones and other keys stay.
        // Afterwards every client with a view gets a ConfigurationChanged push that carries its
        // current state.
        foreach (var setting in settings)
        {
            Settings[setting.Key] = setting.Value;
        }
        return Task.WhenAll(views.Select(v => Push.OnChannelChange(v.Key, Info.Handle, new ChannelState(v.Value.State, ChannelStateChangeEventType.ConfigurationChanged))));
    }

    /// <summary>
    /// A client without a view gets a new Closed view that is never stored, so changing
    /// DataChangedEventsEnabled on it is not kept.
    /// </summary>
    public IChannelView GetView(ClientHandle client) => views.TryGetValue(client, out var view) ? view : new ChannelView(ChannelStateMode.Closed);

    public bool TryGetView(ClientHandle client, [NotNullWhen(true)] out IChannelView? view)
    {
        var found = views.TryGetValue(client, out var channelView);
        view = channelView;
        return found;
    }

    public async Task<IEnumerable<ScanResult>> ScanAsync()
    {
        var results = new List<ScanResult>();
        // Devices are identified one after another, not concurrently. A device that matches no
        // setting still yields a result, with a null type and block sizes of 0.
        foreach (var device in Bus.Devices)
        {
            var identification = await IdentifyAsync(device).ConfigureAwait(false);
            results.Add(new ScanResult(device.Address, identification?.DeviceType, identification?.MaxReadBlockSize ?? 0, identification?.MaxWriteBlockSize ?? 0));
        }
        return results;
    }

    /// <summary>
    /// The first device setting that matches the device, with its block sizes; null when none does.
    /// </summary>
    public async Task<DeviceFunctionResult?> IdentifyAsync(Device device)
    {
        foreach (var function in deviceFunctions)
        {
            // Each parameter read runs synchronously through AdsDriver and is wrapped in a
            // completed task, to fit the asynchronous reader that the device function expects.
            var result = await function.IsDeviceAsync(p => Task.FromResult(AdsDriver.Read(device, p))).ConfigureAwait(false);
            if (result.IsMatch)
            {
                return result;
            }
        }
        return null;
    }

    public override string ToString() => Info.DisplayName;
}
