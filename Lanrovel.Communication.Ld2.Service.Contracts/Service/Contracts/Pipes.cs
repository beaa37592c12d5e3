/*
 * Holds three bounded queues for one client, one for channel state changes, one for connections
 * opening or closing, and one for item data changes. Producers write push messages into them, and
 * the client's streams read from them until Dispose completes the writers. Every queue is built
 * the same way by Create, so all three share the same capacity and overflow handling.
 */
using System.Threading.Channels;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Logging.Contracts;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts;

/// <summary>
/// The queues of push messages to one client. A full queue drops the message and calls onDrop.
/// </summary>
public sealed class Pipes : IDisposable
{
    /// <summary>
    /// With DropWrite, the message being written is the one discarded, so when 1000 messages are
    /// waiting the 1001st is lost and the older ones are kept.
    /// </summary>
    public const int Capacity = 1000;

    private readonly Action<ClientHandle> onDrop;
    private readonly ClientHandle client;
    private readonly ILog log;

    public Pipes(Action<ClientHandle> onDrop, ClientHandle client, ILog log)
    {
        this.onDrop = onDrop;
        this.client = client;
        this.log = log;
        ChannelChangedPipe = Create<ChannelStateResponse>();
        ConnectionChangedPipe = Create<ConnectionOpenCloseResponse>();
        DataChangedPipe = Create<ItemDataChangeResponse>();
    }

    public Channel<ChannelStateResponse> ChannelChangedPipe { get; }

    public Channel<ConnectionOpenCloseResponse> ConnectionChangedPipe { get; }

    public Channel<ItemDataChangeResponse> DataChangedPipe { get; }

    /// <summary>
    /// Completes the queues, which ends the client's streams.
    /// </summary>
    public void Dispose()
    {
        // TryComplete returns false instead of throwing when a writer is already complete, so
        // calling Dispose twice is harmless.
        ChannelChangedPipe.Writer.TryComplete();
        ConnectionChangedPipe.Writer.TryComplete();
        DataChangedPipe.Writer.TryComplete();
    }

    /// <summary>
    /// The drop callback runs once for each dropped message. A client that keeps falling behind
    /// therefore logs a warning and calls onDrop on every dropped write, not only on the first
    /// overflow.
    /// </summary>
    private Channel<T> Create<T>() => Channel.CreateBounded<T>(new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.DropWrite }, _ =>
    {
        log.Create(nameof(Pipes)).Level(LogLevel.Warning).Text("{0} queue of client {1} is full", typeof(T).Name, client.Value).Write();
        onDrop(client);
    });
}
