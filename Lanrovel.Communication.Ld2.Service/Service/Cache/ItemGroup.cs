/*
 * Items are stored only as handles. Each cycle resolves them through the cache, reads every
 * definition, compares the result with the item's Reported value, and sends all changed items in a
 * single push. The timer is created stopped and only starts running after SetTime or Rebase.
 */
using System.Collections.Concurrent;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;
using Lanrovel.Logging;
using Lanrovel.Logging.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Cache;

/// <summary>
/// Each interval, while enabled and while its client has the channel open with data changes not
/// suspended, reads its items and pushes those whose value changed since the last push.
/// </summary>
public sealed class ItemGroup : IDisposable
{
    private readonly ItemCache cache;
    private readonly ChannelCacheEntry channel;
    private readonly ILog log;
    private readonly Timer timer;
    /// <summary>
    /// Set to 1 while a cycle runs. A tick that finds it set is skipped rather than queued, so slow
    /// reads never overlap.
    /// </summary>
    private int running;

    public ItemGroup(ItemGroupHandle handle, ClientHandle client, ItemCache cache, ChannelCacheEntry channel, ILog log)
    {
        Handle = handle;
        Client = client;
        this.cache = cache;
        this.channel = channel;
        this.log = log;
        timer = new Timer(_ => Cycle());
    }

    public ItemGroupHandle Handle { get; }

    public ClientHandle Client { get; }

    /// <summary>
    /// Used as a set of item handles, keyed by handle.
    /// </summary>
    public ConcurrentDictionary<ItemHandle, bool> Items { get; } = new();

    public bool IsEnabled { get; set; }

    public TimeSpan Interval { get; set; }

    public void SetTime(TimeSpan interval)
    {
        // Restarts the period, so the next cycle comes one interval from now.
        Interval = interval;
        timer.Change(interval, interval);
    }

    public void Rebase(DateTime restart)
    {
        // The restart time is compared in UTC, and a time in the past starts at once: a restart 2
        // seconds ago gives a due time of 0. After that it repeats every Interval, so Interval
        // must be set first, as ItemGroups.Create does.
        var due = restart.ToUniversalTime() - DateTime.UtcNow;
        timer.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Interval);
    }

    public void Dispose() => timer.Dispose();

    /// <summary>
    /// async void because a timer callback cannot be awaited. Every exception is caught inside, so
    /// none escapes onto the thread pool.
    /// </summary>
    private async void Cycle()
    {
        // The running flag is claimed last, so a tick skipped for any other reason never leaves it
        // set.
        if (!IsEnabled || !channel.TryGetView(Client, out var view) || !view.DataChangedEventsEnabled || Interlocked.Exchange(ref running, 1) == 1)
        {
            return;
        }
        try
        {
            var changed = new List<ItemValueWithHandle>();
            // Handles whose item has since been removed resolve to null and are dropped by OfType.
            foreach (var item in Items.Keys.Select(cache.GetItem).OfType<Item>())
            {
                var value = await item.Definition.ReadValueAsync().ConfigureAwait(false);
                // Record inequality compares value, data type and error, so a change in the error
                // alone is also pushed.
                if (value != item.Reported)
                {
                    item.Reported = value;
                    changed.Add(item.ToValueWithHandle());
                }
            }
            if (changed.Count > 0)
            {
                await channel.Push.OnDataChange(Client, channel.Info.Handle, changed).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            log.Error(e).Text("Item group {0}", Handle.Value).Write();
        }
        finally
        {
            // Reset in finally so that an exception does not block every later cycle.
            running = 0;
        }
    }
}
