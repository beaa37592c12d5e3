/*
 * Exposes the ld2 communication layer over gRPC: each call turns the proto request into ld2 types
 * with AutoMapper, acts on the shared channel cache, and maps the request back into the response
 * so its echoed fields return to the caller. Most calls first resolve the target channel with
 * GetChannel from the request's client id and channel handle. Push events from IPushMessages are
 * written into per-client Pipes held in the shared state, and the Notify* streaming calls drain
 * those pipes to the client. A single background heartbeat loop, shared by all HeartbeatStream
 * callers, sends numbered heartbeats and waits for ConfirmAlive; if no confirmation arrives in
 * time it stops the application. File writes need WriteFileInit before the WriteFile stream,
 * because the stream carries the file handle that WriteFileInit returns.
 */
using AutoMapper;
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Communication.Ld2.Server.Extensions.StandardLocalization;
using Lanrovel.Communication.Ld2.Service.Contracts;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;
using Lanrovel.Logging;
using Lanrovel.Logging.Contracts;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Proto = Lanrovel.AdapterProtocol.gRPC.Generated;
using ChannelHandle = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ChannelHandle;
using ChannelState = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ChannelState;
using ConnectionHandle = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ConnectionHandle;
using ItemDataType = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ItemDataType;
using ItemDefinitionConfiguration = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ItemDefinitionConfiguration;
using ItemDefinitionHandle = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ItemDefinitionHandle;
using ItemGroupHandle = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ItemGroupHandle;
using ItemHandle = Lanrovel.Communication.Ld2.Service.Contracts.Handles.ItemHandle;
using ChannelInfo = Lanrovel.AdapterProtocol.gRPC.Generated.ChannelInfo;
using ConnectionInfo = Lanrovel.AdapterProtocol.gRPC.Generated.ConnectionInfo;
using DirectoryContentEntry = Lanrovel.AdapterProtocol.gRPC.Generated.DirectoryContentEntry;
using ItemDefinitionInfo = Lanrovel.AdapterProtocol.gRPC.Generated.ItemDefinitionInfo;

namespace Lanrovel.Communication.Ld2.Server.Services;

/// <inheritdoc/>
public class MessageService : Proto.Communication.CommunicationBase
{
    /// <summary>
    /// The shared and permanent memory cache
    /// </summary>
    private readonly IChannelCache channelCache;

    /// <summary>
    /// Used only by Ping, to create a handle when the caller proposes an empty one.
    /// </summary>
    private readonly ClientHandleFactory clientHandleFactory;

    /// <summary>
    /// The shared state object that managed singleton states to the MessageService
    /// </summary>
    private readonly MessageServiceState state;

    /// <summary>
    /// Mapper, maps between the ld2 contracts and .proto contracts
    /// </summary>
    private readonly IMapper mapper;

    /// <summary>
    /// Text written through this log comes from TextData, except in the heartbeat code, which uses
    /// literal strings.
    /// </summary>
    private readonly ILog log;
    /// <summary>
    /// Used to resolve IStopApplication at the moment it is needed; when no such service is
    /// registered, GetService yields null and the stop is skipped.
    /// </summary>
    private readonly IServiceProvider provider;

    // Heartbeat-Konfigurationsparameter
    private const int HeartbeatTimeout = 5000;
    /// <summary>
    /// Together with HeartbeatTimeout this gives at most 3 waits of 5000 ms, so a missing
    /// confirmation ends the heartbeat after about 15 seconds.
    /// </summary>
    private const int MaxRetries       = 3;
    /// <summary>
    /// Used by ReadFile when the request gives a timeout of zero or less.
    /// </summary>
    private const int DefaultTimeoutMs = 30000; // Standard-Timeout

    /// <summary>
    /// Reset to false at the start of every heartbeat round and set to true by ConfirmAlive when
    /// the echoed number matches; it decides whether another round starts.
    /// </summary>
    private          bool                                              isHeartbeatVerified         = false;
    /// <summary>
    /// Starts at 1, is sent as "Heartbeat:n", and advances only when a matching confirmation
    /// arrives, so an unanswered number is sent again in the next round.
    /// </summary>
    private          int                                               heartbeatNumber             = 1;
    /// <summary>
    /// Starts empty with a maximum of one: the heartbeat loop waits on it and ConfirmAlive releases
    /// it, so at most one confirmation can be pending at a time.
    /// </summary>
    private readonly SemaphoreSlim                                     heartBeatSemaphoreSlim      = new(0, 1);
    /// <summary>
    /// Makes ConfirmAlive's compare, increment and release run one call at a time, so two
    /// confirmations of the same number cannot both advance heartbeatNumber.
    /// </summary>
    private readonly SemaphoreSlim                                     confirmAliveSyncObj         = new(1, 1);
    /// <summary>
    /// Awaited with Task.WhenAll at the start of each heartbeat round; an empty list completes at
    /// once.
    /// </summary>
    private readonly List<Task>                                        dataNotificationTasks       = [];
    private readonly ConcurrentBag<IServerStreamWriter<HeartbeatResponse>> clientHeartbeatResponseStreams = [];
    /// <summary>
    /// Filled by HeartbeatStream and walked by each heartbeat round; a ConcurrentBag lets new
    /// streams be added while a round is enumerating it.
    /// </summary>
    private readonly ConcurrentBag<ClientStreamInfo>                   clientHeartbeatStreams      = [];
    /// <summary>
    /// Guards the check-and-start of taskHeartbeatStreamObj so that concurrent HeartbeatStream
    /// calls share one loop instead of starting several.
    /// </summary>
    private readonly SemaphoreSlim                                     syncObj                     = new(1, 1);
    /// <summary>
    /// The running heartbeat loop; null until the first HeartbeatStream call, and replaced only
    /// once it has completed.
    /// </summary>
    private          Task?                                             taskHeartbeatStreamObj      = null;

    /// <summary>
    /// Pairs a heartbeat writer with the cancellation token of its call. Once a write fails after
    /// cancellation the entry is marked, and later rounds skip it instead of writing to it again.
    /// </summary>
    private class ClientStreamInfo
    {
        public IServerStreamWriter<HeartbeatResponse> ResponseStream        {get;}
        public CancellationToken                      CancellationToken    {get;}
        public bool                                   IsMarkedForRemoval {get; set;}

        /// <summary>
        /// The context parameter is the cancellation token of the call, not the call context
        /// itself.
        /// </summary>
        public ClientStreamInfo(IServerStreamWriter<HeartbeatResponse> responseStream, CancellationToken context)
        {
            ResponseStream     = responseStream;
            CancellationToken = context;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MessageService"/> class.
    /// </summary>
    /// <param name="channelCache">The shared and permanent memory</param>
    /// <param name="clientHandleFactory">Factory for new client handles</param>
    /// <param name="mapper">  Mapper for mapping between proto and ld2 types</param>
    /// <param name="pushMessages">Subscribe to push messages e.g. field sms, data changes</param>
    /// <param name="state">The shared state object that managed singleton states to the MessageService</param>
    /// <param name="log">  log</param>
    /// <param name="provider">The root DI container of the application</param>
    public MessageService(IChannelCache channelCache, ClientHandleFactory clientHandleFactory, IMapper mapper, IPushMessages pushMessages, MessageServiceState state, ILog log, IServiceProvider provider)
    {
        this.channelCache      = channelCache;
        this.clientHandleFactory = clientHandleFactory;
        this.mapper            = mapper;
        this.state = state;
        this.log   = log;
        this.provider = provider;
        // The handlers write into the pipes kept in the state object, so an event handled by this
        // instance reaches the same per-client pipe that a Notify call reads.
        pushMessages.DataChange    += PushMessages_DataChange;
        pushMessages.ChannelChange += PushMessages_ChannelChange;
        pushMessages.ConnectionChange += PushMessages_ConnectionChange;
        log.Info(this).Text(TextData.MessageServiceInstanceCreated).Write();
    }

    ///<inheritdoc/>
    public override string ToString() => string.Format(TextData.ToStringMessageService, GetHashCode());

    ///<inheritdoc/>
    public override async Task<AddItemsResponse> AddItems(AddItemsRequest request, Grpc.Core.ServerCallContext context)
    {
        // GetChannel both builds the ClientHandle from request.Client and sets channel through its
        // out parameter, so the channel variable is ready on the next line.
        var client = GetChannel(request.Client, request.HandleChannel, out var channel   );

        var itemDefinitionHandle = mapper.Map<ItemDefinitionHandle[]>(request.HandleDefinitions.ToArray());
        var itemGroupHandle = mapper.Map<ItemGroupHandle>(request.ItemGroup);
        // Creates an item for each given definition handle in the channel's item cache, tied to
        // the mapped item group and to this client.
        var createItemsResult    = await channel.ItemCache.CreateItemsAsync(itemDefinitionHandle, itemGroupHandle, client).ConfigureAwait(false);

        // Mapping the request itself gives a response that already carries the echoed fields; only
        // the created handles are appended.
        var ret = mapper            .Map<AddItemsResponse>(request);
        ret.Handles.AddRange(mapper.Map<ItemValueWithHandlePair[]>(createItemsResult));
        return ret;
    }

    ///<inheritdoc/>
    public override async Task<ChannelStateResponse> CloseChannel(ChannelCloseRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel);
        // Closes only this client's use of the channel. The response always reports Closed with
        // StateChanged set, without reading the channel state back.
        await channel.CloseClientAsync(client, TextData.LogJobHandlerClientCloseFromOutside).ConfigureAwait(false);
        var ret = mapper.Map<ChannelStateResponse>(request);
        ret.State = new()
        {
            State         = ChannelStateType.Closed,
            StateChanged  = true,
            ConfigChanged = false
        };
        return ret;
    }

    ///<inheritdoc/>
    public override async Task<ConfigurationResponse> ConfigureChannel(ConfigurationRequest request, Grpc.Core.ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // Turns each setting into a key paired with a plain object converted by the mapper from
        // the proto value, which is the form Configure takes.
        var dic = request.Settings.ToDictionary(p => p.Key, p => mapper.Map<object>(p.Value.Value));
        await channel.Configure(dic).ConfigureAwait(false);
        return mapper.Map<ConfigurationResponse>(request);
    }

    ///<inheritdoc/>
    public override Task<CreateItemDefinitionResponse> CreateItemDefinitions(CreateItemDefinitionRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel);
        var connection = mapper.Map<ConnectionHandle>(request.HandleConnection);
        // An unknown connection handle stops the call with an InvalidOperationException whose text
        // names the handle.
        var con        = channel.ConnectionCache.Get(connection) ?? throw new InvalidOperationException(string.Format(TextData.ErrorMissingConnection, connection));

        var itemDefinitionConfiguration = mapper.Map<ItemDefinitionConfiguration[]>(request.Configs.ToArray());
        // One definition is created per configuration on the given connection; only each
        // definition's Info is mapped into the response.
        var definitions = channel.ItemCache.CreateDefinitions(con, client, itemDefinitionConfiguration);
        var infos  = definitions.Select(e => e.Info).ToArray();
        var ret    = mapper.Map<CreateItemDefinitionResponse>(request);
        ret.Infos.AddRange(mapper.Map<ItemDefinitionInfo[]>(infos));
        return Task.FromResult(ret);
    }

    ///<inheritdoc/>
    public override Task<ClientHandleResponse> GetChannelHandleValue(ChannelHandleRequest request, Grpc.Core.ServerCallContext context)
    {
        // Looks the channel up by its id and returns the value of its handle; when no channel
        // matches, FirstOrDefault yields the default of that value type.
        var result = channelCache.Channels.Where(e => e.Info.Id == request.ChannelId).Select(e => e.Info.Handle.Value).FirstOrDefault();
        return Task.FromResult(new ClientHandleResponse()
        {
            Handle = result
        });
    }

    ///<inheritdoc/>
    public override Task<AvailableChannelsResponse> GetAvailableChannels(AvailableChannelsRequest request, Grpc.Core.ServerCallContext context)
    {
        var ret = new AvailableChannelsResponse();
        // Lists every channel in the cache, with no client check, since no client id is read from
        // this request.
        ret.Channels.AddRange(mapper.Map<ChannelInfo[]>(channelCache.Channels.Select(e => e.Info)));
        return Task.FromResult(ret);
    }

    ///<inheritdoc/>
    public override async Task<AvailableConnectionsResponse> GetAvailableConnections(AvailableConnectionsRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel);
        // Lets the connection cache fill itself from the scan path on behalf of this client and
        // returns the connections it found.
        var availableConnections = await channel.ConnectionCache.AutoFillAsync(client, request.ScanPath).ConfigureAwait(false);
        var ret                  = mapper.Map<AvailableConnectionsResponse>(request);
        ret.Connections.AddRange(mapper.Map<ConnectionInfo[]>(availableConnections));
        return ret;
    }

    ///<inheritdoc/>
    public override Task<ChannelStateResponse> GetChannelState(ChannelStateRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel);
        // The view is this client's own view of the channel; only its state is mapped, and
        // StateChanged is always reported as true.
        var view   = channel.GetView(client);

        var ret                = mapper.Map<ChannelStateResponse>(request);
        ret.State = new()
        {
            State         = mapper.Map<ChannelStateType>(view.State),
            StateChanged  = true,
            ConfigChanged = false
        };

        return Task.FromResult(ret);
    }

    ///<inheritdoc/>
    public override Task<GetConnectionResponse> GetConnection(GetConnectionRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel);
        // Creates a connection for the given address on behalf of this client and returns its
        // info.
        var info   = channel.ConnectionCache.CreateConnection(request.Address, client);
        var ret    = mapper.Map<GetConnectionResponse>(request);
        ret.Info = mapper.Map<ConnectionInfo>(info);
        return Task.FromResult(ret);
    }

    ///<inheritdoc/>
    public override async Task<ChannelStateResponse> OpenChannel(ChannelOpenRequest request, Grpc.Core.ServerCallContext context)
    {
        var client     = GetChannel(request.Client, request.HandleChannel, out var channel);
        // Opens the channel for this client; the state in the returned view is what the response
        // reports.
        var channelView = await channel.OpenClientAsync(client).ConfigureAwait(false);

        var ret = mapper.Map<ChannelStateResponse>(request);
        ret.State = new()
        {
            State         = mapper.Map<ChannelStateType>(channelView.State),
            StateChanged  = true,
            ConfigChanged = false
        };
        return ret;
    }

    ///<inheritdoc/>
    public override async Task<ConnectionOpenCloseResponse> OpenOrCloseConnection(ConnectionOpenCloseRequest request, Grpc.Core.ServerCallContext context)
    {
        var client     = GetChannel(request.Client, request.HandleChannel, out var channel);
        // The connection handle is resolved through the channel's connection cache, and the
        // null-forgiving operator assumes it is found.
        var connection = channel.ConnectionCache.Get(mapper.Map<ConnectionHandle>(request.HandleConnection))!;
        bool isOpen    = false;
        // With DoOpen the result of OpenAsync is reported; when closing, IsOpen stays false.
        if (request.DoOpen)
        {
            isOpen = await connection.OpenAsync(client).ConfigureAwait(false);
        }
        else
        {
            connection.Close(client);
        }
        var ret = mapper.Map<ConnectionOpenCloseResponse>(request);
        ret.IsOpen = isOpen;
        return ret;
    }

    ///<inheritdoc/>
    public override Task<PingResponse> Ping(PingRequest request, Grpc.Core.ServerCallContext context)
    {
        // The client proposes its own handle; an empty proposal is replaced with a new handle from
        // the factory.
        var proposal = new ClientHandle(request.Handle);
        if (proposal.IsEmpty)
        {
            proposal = clientHandleFactory.MakeNewClientHandle();
        }

        // The proposal is stored under the caller's peer address whether or not the peer was
        // already known, so the latest ping from a peer wins and the returned handle always equals
        // the proposal.
        var newHandle = state.ClientHandles.AddOrUpdate(context.Peer, _ => proposal, (_, _) => proposal);

        // Both version fields are echoed back from the request unchanged.
        return Task.FromResult(new PingResponse() {ClientVersion = request.ClientVersion, Handle = newHandle.Value, ServerVersion = request.ServerVersion});
    }

    ///<inheritdoc/>
    public override Task<RemoveConnectionResponse> RemoveConnection(RemoveConnectionRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel );
        // Removes the connection on behalf of this client; the response is the mapped request.
        channel.ConnectionCache.Remove(mapper.Map<ConnectionHandle>(request.HandleConnection), client);
        return Task.FromResult(mapper.Map<RemoveConnectionResponse>(request));
    }

    ///<inheritdoc/>
    public override Task<RemoveItemDefinitionResponse> RemoveItemDefinitions(RemoveItemDefinitionRequest request, Grpc.Core.ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel );
        var itemDefinitionHandle = mapper.Map<ItemDefinitionHandle[]>(request.HandleDefinitions.ToArray());
        // Removes the given definitions on behalf of this client.
        channel.ItemCache.RemoveDefinitions(itemDefinitionHandle, client );
        return Task.FromResult(mapper.Map<RemoveItemDefinitionResponse>(request));
    }

    ///<inheritdoc/>
    public override Task<RemoveItemsResponse> RemoveItems(RemoveItemsRequest request, Grpc.Core.ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel );
        // Unlike RemoveDefinitions, RemoveItems is given only the item handles; the client handle
        // built by GetChannel is discarded.
        channel.ItemCache.RemoveItems(mapper.Map<ItemHandle[]>(request.ItemHandles.ToArray()));
        return Task.FromResult(mapper.Map<RemoveItemsResponse>(request));
    }

    ///<inheritdoc/>
    public override async Task<AdapterCommandResponse> RunAdapterCommand(AdapterCommandRequest request, Grpc.Core.ServerCallContext context)
    {
        // The numeric command from the request is cast to DriverCommand, and the command's result
        // is cast back to int for the response.
        var res = await channelCache.RunCommand((DriverCommand)request.Command).ConfigureAwait(false);
        var r = mapper.Map<AdapterCommandResponse>(request);
        r.Result = (int)res;
        return r;
    }

    ///<inheritdoc/>
    public override async Task<ScanResponse> Scan(ScanRequest request, Grpc.Core.ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        var results = await channel.ScanAsync().ConfigureAwait(false);
        // Each scan result becomes one PropertyBag: every entry's runtime type is mapped to a
        // proto ItemDataType and its value to a proto Value, so the client gets the type along
        // with the value.
        var bags = results.Select(s =>
        {
            var b = new PropertyBag();
            s.ToDictionary().ToList().ForEach(t => b.Bag.Add(t.Key, new ConfigurationEntry() {DataType = mapper.Map<Proto.ItemDataType>(t.Value.GetType()), Value = mapper.Map<Value>(t.Value)}));
            return b;
        }).ToArray();
        var r = mapper.Map<ScanResponse>(request);
        r.Settings.AddRange(bags);
        return r;
    }

    ///<inheritdoc/>
    public override Task<AdapterSetOperationModeResponse> SetAdapterOperationMode(AdapterSetOperationModeRequest request, Grpc.Core.ServerCallContext context)
    {
        // Unlike most calls, this one needs a non-zero client id, which GetClientHandle enforces.
        var client = GetClientHandle(context, request.Client);
        // Keeps only the channels on which this client already has a view; channels the client
        // never used are left untouched.
        var views  = channelCache.Channels.Select(e =>
                    {
                        var result = e.TryGetView(client, out var view);
                        return result == false ? null : view;
                    })
                    .Where(v => v != null);

        foreach (var view in views)
        {
            // Only SuspendDataChange turns data change events off; any other mode turns them back
            // on for every view of this client.
            view!.DataChangedEventsEnabled = request.Mode != OperationMode.SuspendDataChange;
        }
        var ret = Task.FromResult(mapper.Map<AdapterSetOperationModeResponse>(request));
        return ret;
    }

    /// <summary>
    /// First maps the request params to c# types, second does a call to the cache, therefor using a client handle generated from the request client id
    /// </summary>
    /// <param name="clientId">the client id of the current call equals client</param>
    /// <param name="handleChannel">The channel handle as proto type</param>
    /// <param name="e">The original implementation of the cache, sets if for later calls</param>
    /// <returns></returns>
    private ClientHandle GetChannel(int clientId, Proto.ChannelHandle handleChannel, out IChannelCacheEntry e)
    {
        // The client handle is built from the raw id with no check, so id 0 is passed on to the
        // cache as it is.
        var client = new ClientHandle(clientId);
        // The cache looks the channel up for this client; what happens when the handle is unknown
        // is left to channelCache.Get.
        e = channelCache.Get(mapper.Map<ChannelHandle>(handleChannel), client);
        return client;
    }

    /// <summary>
    /// Used by the streaming and mode calls, which must know the client: an id equal to int's
    /// default of 0 is rejected with an error that names the caller's peer.
    /// </summary>
    private ClientHandle GetClientHandle(Grpc.Core.ServerCallContext context, int clientId)
    {
        if (clientId == default)
            throw new InvalidOperationException(string.Format(TextData.ErrorMissingClientForPeer, context.Peer));
        return new(clientId);
    }

    /// <summary>
    /// Stops the application if no client is connected to any channel.
    /// </summary>
    /// <param name="request">not yet specified type</param>
    /// <param name="context">contains call information</param>
    /// <returns>Task of StopApplicationResponse</returns>
    public override Task<StopApplicationResponse> StopApplication(StopApplicationRequest request, Grpc.Core.ServerCallContext context)
    {
        // The application is stopped only when no channel's item cache reports a connected client;
        // otherwise the call returns the same empty response without stopping.
        var anyClientConnected = channelCache.Channels.Where(channel => channel.ItemCache.IsAnyClientConnected).Any();
        if (!anyClientConnected)
        {
            IStopApplication? stopApplication = provider.GetService<IStopApplication>();
            stopApplication?.Stop();
        }

        return Task.FromResult(new StopApplicationResponse());
    }

    /// <inheritdoc/>
    public override async Task NotifyOnChannelStateChange(EmptyRequest request, IServerStreamWriter<ChannelStateResponse> responseStream, Grpc.Core.ServerCallContext context)
    {
        // GetPipes creates this client's pipes if no event has created them yet, so the stream can
        // start before any event arrives.
        var clientHandle     = GetClientHandle(context, request.Client);
        var pipes            = GetPipes(clientHandle);
        var asyncEnumerator = pipes.ChannelChangedPipe.Reader.ReadAllAsync().GetAsyncEnumerator();

        try
        {
            // The loop ends only when the pipe's reader reports no more items; until then the call
            // stays open, forwarding each queued response in order.
            while (await asyncEnumerator.MoveNextAsync().ConfigureAwait(false))
            {
                var resp = asyncEnumerator.Current;
                await responseStream.WriteAsync(resp).ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposing in finally releases the enumerator even when a write to a disconnected
            // client throws.
            await asyncEnumerator.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public override async Task NotifyOnConnectionChange(EmptyRequest request, IServerStreamWriter<ConnectionOpenCloseResponse> responseStream, Grpc.Core.ServerCallContext context)
    {
        // Same pattern as NotifyOnChannelStateChange, reading this client's connection change
        // pipe.
        var clientHandle     = GetClientHandle(context, request.Client);
        var pipes            = GetPipes(clientHandle);
        var asyncEnumerator = pipes.ConnectionChangedPipe.Reader.ReadAllAsync().GetAsyncEnumerator();

        try
        {
            while (await asyncEnumerator.MoveNextAsync().ConfigureAwait(false))
            {
                var resp = asyncEnumerator.Current;
                await responseStream.WriteAsync(resp).ConfigureAwait(false);
            }
        }
        finally
        {
            await asyncEnumerator.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public override async Task NotifyOnDataReceived(EmptyRequest request, IServerStreamWriter<ItemDataChangeResponse> responseStream, Grpc.Core.ServerCallContext context)
    {
        // Same pattern again, reading this client's data change pipe, which is filled by
        // PushMessages_DataChange.
        var clientHandle     = GetClientHandle(context, request.Client);
        var pipes            = GetPipes(clientHandle);
        var asyncEnumerator = pipes.DataChangedPipe.Reader.ReadAllAsync().GetAsyncEnumerator();

        try
        {
            while (await asyncEnumerator.MoveNextAsync().ConfigureAwait(false))
            {
                var resp = asyncEnumerator.Current;
                await responseStream.WriteAsync(resp).ConfigureAwait(false);
            }
        }
        finally
        {
            await asyncEnumerator.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Save the <paramref name="c"/>s proper <see cref="Pipes"/> as entity. If there is already a <paramref name="c"/> in the state objects <see cref="MessageServiceState.Pipes"/> return them, if not create the new <paramref name="c"/> and return the new instance.
    /// </summary>
    /// <param name="c"></param>
    /// <returns>THe related <paramref name="c"/>s <see cref="Pipes"/> as <see cref="Pipes"/></returns>
    private Pipes GetPipes(ClientHandle c) => state.Pipes.GetOrAdd(c, h => new Pipes(OnDrop, h, log));

    /// <summary>
    /// Handles a clients lifetime and overflow
    /// 
    /// </summary>
    /// <param name="handle">clients handle</param>
    private void OnDrop(ClientHandle handle)
    {
        // Given to each Pipes instance as its drop callback. The client is closed on all channels
        // first, and the continuation runs whether that close succeeds or fails; TryRemove makes
        // sure only the first caller logs and disposes the pipes.
        _ = channelCache.CloseClientAsync(handle).ContinueWith(_ =>
        {
            if (state.Pipes.TryRemove(handle, out var pipe))
            {
                log.Warning(this).Text(TextData.MessageServiceDisposePipeOverflow, handle).Write();
                pipe.Dispose();
            }
        });
    }

    /// <summary>
    /// Event listener receives all client events and write the data changes to the out going ChannelData Pipe, using dependency injection getting the client as proto type
    /// </summary>
    /// <param name="client">clients handle</param>
    /// <param name="channel">channel handle</param>
    /// <param name="stateOfChannel">channel state</param>
    /// <returns>Task</returns>
    private async Task PushMessages_ChannelChange(ClientHandle client, ChannelHandle channel, ChannelState stateOfChannel)
    {
        // GetPipes creates the pipes on demand, so events for a client that never opened a Notify
        // stream are still queued for it.
        var ch = GetPipes(client);
        // Each event flag is mapped on its own: an event carrying both ConfigurationChanged and
        // StateChanged sets both booleans to true.
        await ch.ChannelChangedPipe.Writer.WriteAsync(
                                               new ()
                                               {
                                                   HandleChannel = mapper.Map<Proto.ChannelHandle>(channel),
                                                   State = new()
                                                   {
                                                       State = mapper.Map<ChannelStateType>(stateOfChannel.Mode),
                                                       ConfigChanged = stateOfChannel.EventType.HasFlag(ChannelStateChangeEventType.ConfigurationChanged),
                                                       StateChanged = stateOfChannel.EventType.HasFlag(ChannelStateChangeEventType.StateChanged)
                                                   }
                                               }
                                           ).ConfigureAwait(false)
                ;
    }
    
    /// <summary>
    /// Queues a connection open or close event for the client; unlike the channel event, it carries
    /// the open state and whether the device was exchanged, with no state flags.
    /// </summary>
    private async Task PushMessages_ConnectionChange(ClientHandle client, ChannelHandle channel, ConnectionHandle connection, ConnectionState stateOfConnection)
    {
        var ch = GetPipes(client);
        // Awaiting WriteAsync means this handler waits for as long as the pipe's writer holds the
        // write back.
        await ch.ConnectionChangedPipe.Writer.WriteAsync(
                                               new ()
                                               {
                                                   HandleConnection = mapper.Map<Proto.ConnectionHandle>(connection),
                                                   IsExchangedDevice = stateOfConnection.IsExchangedDevice,
                                                   IsOpen = stateOfConnection.IsOpen,
                                                   HandleChannel = mapper.Map<Proto.ChannelHandle>(channel)
                                               }
                                           ).ConfigureAwait(false)
                ;
    }

    /// <summary>
    /// Event listener receives all client events and write the data changes to the out going ChannelData Pipe, using dependency injection getting the client as proto type
    /// </summary>
    /// <param name="client">clients handle</param>
    /// <param name="channel">channel handle</param>
    /// <param name="values"><see cref="ItemValueWithHandle"/> value with a handle referencing to an item</param>
    /// <returns>Task</returns>
    private async Task PushMessages_DataChange(ClientHandle client, ChannelHandle channel, IEnumerable<ItemValueWithHandle> values)
    {
        // All values from one event travel in a single response for the channel, in the order the
        // event gave them.
        var pipes = GetPipes(client);
        var resp = new ItemDataChangeResponse()
        {
            HandleChannel = mapper.Map<Proto.ChannelHandle>(channel)
        };
        resp.Values.AddRange(mapper.Map<ItemDataChangeEntry[]>(values));
        await pipes.DataChangedPipe.Writer.WriteAsync(resp).ConfigureAwait(false);
    }

    // Thread-safe-Heartbeat-Stream-Endpunkt
    public override async Task HeartbeatStream(HeartbeatRequest request, IServerStreamWriter<HeartbeatResponse> responseStream, ServerCallContext context)
    {
        // The call's own cancellation token is kept with the writer, so the heartbeat loop can
        // tell a client disconnect from other write failures.
        var clientInfo = new ClientStreamInfo(responseStream, context.CancellationToken);
        
        try
        {
            // The lock covers registering the stream and checking the loop, so a stream is never
            // added after the check has chosen not to start a loop that would have served it.
            await syncObj.WaitAsync().ConfigureAwait(false);
            clientHeartbeatStreams.Add(clientInfo);

            // A new loop is started only when none exists or the previous one has completed, so
            // calls arriving while a loop runs join it.
            if (taskHeartbeatStreamObj == null || taskHeartbeatStreamObj.IsCompleted)
            {
                taskHeartbeatStreamObj = Task.Run(async () =>
                {
                    await KeepHeartbeatStreamRunning().ConfigureAwait(false);
                });
            }
            // The task is captured under the lock so that the await after release uses the loop
            // this call registered with, even if another call replaces the field later.
            var heartbeatTask = taskHeartbeatStreamObj;
            syncObj.Release();
            // Every caller awaits the same shared loop, so each heartbeat call stays open until
            // the loop ends for everyone.
            await heartbeatTask.ConfigureAwait(false);
        }
        catch when (clientInfo.CancellationToken.IsCancellationRequested)
        {
            log.Info(this).Text("Heartbeat stream cancelled by client.");
        }
        catch (Exception ex)
        {
            log.Error(this).Error(ex).Text("Unexpected error in HeartbeatStream.");
        }
    }

    /// <summary>
    /// Runs the methode in a endless loop until out of heartbeat or semaphore live signal isn't called in time and
    /// session should be aborted
    /// </summary>
    /// <returns></returns>
    private async Task KeepHeartbeatStreamRunning()
    {
        try
        {
            // Waits for the data notification tasks to finish before sending this round's
            // heartbeat.
            await Task.WhenAll(dataNotificationTasks).ConfigureAwait(false);
            isHeartbeatVerified = false;
            
            var retryCount = 0;
            var itemsMarkedForTRemoval = 0;
            // Senden des Streams an die Clients
            foreach (var client in clientHeartbeatStreams)
            {
                try
                {
                    if (!client.IsMarkedForRemoval)
                    {
                        await client.ResponseStream.WriteAsync(new HeartbeatResponse{Message = $"Heartbeat:{heartbeatNumber}"}, client.CancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        itemsMarkedForTRemoval++;
                    }
                }
                catch when (client.CancellationToken.IsCancellationRequested)
                {
                    client.IsMarkedForRemoval = true; // Clientverbindung ist getrennt
                }
            }

            // Nicht-dirty Cleanup
            if (itemsMarkedForTRemoval == clientHeartbeatStreams.Count)
            {
                clientHeartbeatStreams.Clear();
            }

            // Retry-Mechanismus: Warte auf die Bestätigung mit Timeout
            while (retryCount < MaxRetries && !await heartBeatSemaphoreSlim.WaitAsync(HeartbeatTimeout).ConfigureAwait(false))
            {
                retryCount++;
            }

            // A verified round starts the next round in a new task and awaits it, so rounds nest
            // and the outer task completes only when the chain ends.
            if (isHeartbeatVerified)
            {
                var task = Task.Run(async () =>
                {
                    await KeepHeartbeatStreamRunning().ConfigureAwait(false);
                });
                await task.ConfigureAwait(false);
                
            }
            else if (retryCount == MaxRetries)
            {
                IStopApplication? stopApplication = provider.GetService<IStopApplication>();
                stopApplication?.Stop();
            }
        }
        catch (Exception ex)
        {
            // Any exception escaping a round ends the loop here without stopping the application.
            log.Error(ex).Text("Unexpected error in KeepHeartbeatStreamRunning.");
        }
    }

    /// <summary>
    /// Client sends the response to the heartbeat sent from server with server handing in the heartbeat count sent in the heartbeat message
    /// </summary>
    public override async Task<ConfirmAliveResponse> ConfirmAlive(ConfirmAliveRequest request, ServerCallContext context)
    {
        try
        {
            // The message must look like "Heartbeat:n". Text that fails to parse gives 0, which
            // never matches since heartbeatNumber starts at 1 and only grows; a message with no
            // colon throws, and finally still releases the lock.
            await confirmAliveSyncObj.WaitAsync().ConfigureAwait(false);
            int.TryParse(request.Message.Split(':')[1], out var responseHeartbeat);
            if (responseHeartbeat == heartbeatNumber)
            {
                isHeartbeatVerified = true;
                log.Info("Heartbeat verified and bool set to true");
                heartbeatNumber++;
                // Releasing only when the count is 0 keeps the semaphore within its maximum of one
                // when confirmations arrive faster than the loop consumes them.
                if (heartBeatSemaphoreSlim.CurrentCount == 0)
                    heartBeatSemaphoreSlim.Release(); // Erlaube weiterhin DataNotification und HeartbeatStream-Aufrufe
            }
            return await Task.FromResult(new ConfirmAliveResponse());
        }
        finally
        {
            // Released in finally so a malformed message cannot leave later confirmations blocked.
            confirmAliveSyncObj.Release();
        }
    }

    #region FileAccess
    public override async Task<ChangeCurrentDirectoryResponse> ChangeCurrentDirectory(ChangeCurrentDirectoryRequest request, Grpc.Core.ServerCallContext context)
    {
        // Every file access call first resolves the device file access for this client, channel
        // and connection through GetFileAccess.
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // The device resolves the given path, and the path it reports is returned to the caller.
        var realPath = await access.ChangeCurrentDirectoryAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<ChangeCurrentDirectoryResponse>(request);
        response.Path = realPath;
        return response;
    }

    public override async Task<DeleteDirectoryResponse> DeleteDirectory(DeleteDirectoryRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // The device's success flag is returned as it is; DeleteFile below follows the same
        // pattern.
        var answer = await access.DeleteDirectoryAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<DeleteDirectoryResponse>(request);
        response.Success = answer;
        return response;
    }

    public override async Task<DeleteFileResponse> DeleteFile(DeleteFileRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        var answer = await access.DeleteFileAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<DeleteFileResponse>(request);
        response.Success = answer;
        return response;
    }

    public override async Task<DirectorySizeResponse> GetDirectorySize(DirectorySizeRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // The device answer carries the free space and the space used in the directory, which are
        // copied into the response.
        var answer = await access.GetDirectorySizeAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<DirectorySizeResponse>(request);
        response.Free = answer.TotalFree;
        response.Total = answer.UsedInDirectory;
        return response;
    }

    public override async Task<FileExistsResponse> GetFileExists(FileExistsRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // The existence flag from the device is returned as it is.
        var answer = await access.FileExistsAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<FileExistsResponse>(request);
        response.Exists = answer;
        return response;
    }

    public override async Task<FileSizeResponse> GetFileSize(FileSizeRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        var answer = await access.GetFileSizeAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<FileSizeResponse>(request);
        response.Size = answer.Size;
        return response;
    }

    public override async Task<ReadDirectoryResponse> ReadDirectory(ReadDirectoryRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // Both the raw listing and the parsed entries are returned.
        var answer = await access.GetDirectoryAsync(request.Path).ConfigureAwait(false);
        var response = mapper.Map<ReadDirectoryResponse>(request);
        response.Raw = answer.RawData;
        // Each entry becomes File when IsFile is set and Directory otherwise, keeping its name and
        // size.
        response.Content.AddRange(answer.Entries.Select(e => new DirectoryContentEntry { Type = e.IsFile ? DirectoryEntryType.File : DirectoryEntryType.Directory, Name = e.Name, Size = e.Size }));
        return response;
    }

    public override async Task ReadFile(ReadFileRequest request, IServerStreamWriter<ReadFileResponse> responseStream, Grpc.Core.ServerCallContext context)
    {
        // A timeout of zero or less in the request falls back to 30000 ms.
        var timeoutMs = request.TimeoutMs <= 0 ? DefaultTimeoutMs : request.TimeoutMs;
        using var timeoutCts = new CancellationTokenSource(timeoutMs);
        // The linked token fires on the timeout or on client cancellation; it is checked only
        // between parts, so a part that is already being read finishes first.
        using var cancel     = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, context.CancellationToken);
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // The start result supplies the read handle and the total file size that progress and
        // trimming rely on.
        var start = await access.StartReadFileAsync(request.FilePath, request.HashAlgorithmName).ConfigureAwait(false);

        while (!cancel.IsCancellationRequested)
        {
            var data = await access.ReadFilePartAsync(start.Handle).ConfigureAwait(false);
            // Progress is the share of bytes up to the end of this part, clamped to 0..100. For
            // example, with size 1000, a part starting at 512 with 512 bytes gives 102.4, which is
            // rounded to 102 and clamped to 100; size 0 always gives 0.
            var progress = start.Size == 0 ? 0 : Math.Max(0, Math.Min(100, Convert.ToInt32(Math.Round(100.0 * (data.StartPosition + data.Data.Length) / start.Size))));
            // The last part may be padded, so it is cut to the bytes left in the file. With size
            // 1000, start 512 and 512 bytes, Math.Min(488, 512) keeps 488 bytes.
            var contentData = data.IsLast ? data.Data.Take(Convert.ToInt32(Math.Min(start.Size - data.StartPosition, data.Data.Length))).ToArray() : data.Data;
            var resp = new ReadFileResponse
            {
                Content = Google.Protobuf.ByteString.CopyFrom(contentData),
                Hash = Google.Protobuf.ByteString.CopyFrom(data.Hash),
                Percent = progress
            };
            await responseStream.WriteAsync(resp).ConfigureAwait(false);
            // Reading stops after the last part; when the token fires first, the loop exits and
            // the call ends without an error.
            if (data.IsLast) break;
        }
    }

    public override async Task<WriteFileResponse> WriteFile(IAsyncStreamReader<WriteFileRequest> requestStream, Grpc.Core.ServerCallContext context)
    {
        // All three values are filled from the incoming stream and used once it ends.
        IDeviceFileAccess? access = null;
        var file = default(FileHandle);
        var hash = Array.Empty<byte>();

        await foreach (var request in requestStream.ReadAllAsync(context.CancellationToken).ConfigureAwait(false))
        {
            // File access is resolved only from the first message; later messages reuse it.
            access ??= await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
            // Every message carries the file handle returned by WriteFileInit; the handle of the
            // last message is the one used to finish the write.
            file = mapper.Map<FileHandle>(request.FileHandle);
            await access.WriteFilePartAsync(file, request.Content.ToArray()).ConfigureAwait(false);
            // An empty hash does not overwrite an earlier one, so the last non-empty hash sent is
            // the one checked.
            if (!request.Hash.IsEmpty)
            {
                hash = request.Hash.ToArray();
            }
        }

        var hashOk = true;
        // An empty request stream never resolves access, so the response reports HashOk true
        // without calling the device.
        if (access != null)
        {
            // Finishing the write checks the collected hash against the written data and returns
            // whether it matched.
            hashOk = await access.EndWriteFileAsync(file, hash).ConfigureAwait(false);
        }

        return new WriteFileResponse() { HashOk = hashOk };
    }

    public override async Task<WriteFileInitResponse> WriteFileInit(WriteFileInitRequest request, Grpc.Core.ServerCallContext context)
    {
        var access = await GetFileAccess(request.Client, request.HandleChannel, request.HandleConnection).ConfigureAwait(false);
        // The requested size is converted to uint; Convert.ToUInt32 throws an OverflowException
        // for a negative or too large size.
        var start = await access.StartWriteFileAsync(request.FilePath, Convert.ToUInt32(request.FileSize), request.HashAlgorithmName).ConfigureAwait(false);
        var response = mapper.Map<WriteFileInitResponse>(request);
        response.HashAlgorithmName = start.HashName;
        // The returned handle value must be sent in every following WriteFile message.
        response.FileHandle = start.Handle.Value;
        return response;
    }

    private async Task<IDeviceFileAccess> GetFileAccess(int clientHandle, Proto.ChannelHandle channelHandle, Proto.ConnectionHandle connectionHandle)
    {
        // The client handle from GetChannel is kept, since the file access is requested for that
        // client.
        ClientHandle client = GetChannel(clientHandle, channelHandle, out var channel);
        var con = channel.ConnectionCache.Get(mapper.Map<ConnectionHandle>(connectionHandle))!;
        // The connection's file access is assumed to exist; RequestByClient then yields the access
        // object for this client.
        return await (con.GetFileAccess()!).RequestByClient(client).ConfigureAwait(false);
    }
    #endregion

    #region ItemGroups
    /// <summary>
    /// Assign or unassign a bulk of items to an item group
    /// </summary>
    /// <param name="request">AddItemToItemGroupRequest</param>
    /// <param name="context">call context</param>
    /// <returns>Task</returns>
    public override Task<ItemGroupBulkAssignResponse> AssignToItemGroup(Proto.ItemGroupBulkAssignRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        var handle   = mapper.Map<ItemGroupHandle>(request.Handle);
        // The item count is read before and after the change, so the response shows its effect;
        // for example, OldCount 4 and NewCount 6 mean two items were added to the group.
        var oldCount = channel.ItemCache.ItemGroups.CountItems(handle);
        var items    = mapper.Map<ItemHandle[]>(request.ItemHandles.ToArray());
        // RemoveAssignment chooses unassigning; otherwise the same items are assigned.
        if (request.RemoveAssignment)
            channel.ItemCache.ItemGroups.UnAssign(handle, items);
        else
            channel.ItemCache.ItemGroups.Assign(handle, items);
        var newCount = channel.ItemCache.ItemGroups.CountItems(handle);
        return Task.FromResult(new ItemGroupBulkAssignResponse() {NewCount = newCount, OldCount = oldCount});
    }

    /// <summary>
    /// Close an item group
    /// </summary>
    /// <param name="request">CloseItemGroupRequest</param>
    /// <param name="context">call context</param>
    /// <returns>Task</returns>
    public override Task<ItemGroupCloseResponse> CloseItemGroup(ItemGroupCloseRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // Closes the group given by its handle; the response is the mapped request.
        channel.ItemCache.ItemGroups.Close(mapper.Map<ItemGroupHandle>(request.Handle));
        return Task.FromResult(mapper.Map<ItemGroupCloseResponse>(request));
    }

    /// <summary>
    /// Creates a new item group
    /// </summary>
    /// <param name="request">CreateItemGroupRequest</param>
    /// <param name="context">call context</param>
    /// <returns>Task</returns>
    public override Task<ItemGroupCreateResponse> CreateItemGroup(ItemGroupCreateRequest request, ServerCallContext context)
    {
        var client = GetChannel(request.Client, request.HandleChannel, out var channel);
        // The first start time is mapped to a DateTime and the interval is read as milliseconds;
        // the response always reports Created as true along with the new handle.
        var handle = channel.ItemCache.ItemGroups.Create(client, mapper.Map<DateTime>(request.FirstStart), TimeSpan.FromMilliseconds(request.IntervalMs), request.IsEnabled);
        return Task.FromResult(new ItemGroupCreateResponse() {Created = true, Handle = mapper.Map<Proto.ItemGroupHandle>(handle)});
    }

    /// <summary>
    /// Rebase cycle time of the item group
    /// </summary>
    /// <param name="request">ItemGroupRebaseRequest</param>
    /// <param name="context">call context</param>
    /// <returns>Task</returns>
    public override Task<ItemGroupRebaseResponse> RebaseItemGroup(Proto.ItemGroupRebaseRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // Sets a new restart time for the group's cycle, keeping its interval.
        channel.ItemCache.ItemGroups.Rebase(mapper.Map<ItemGroupHandle>(request.Handle), mapper.Map<DateTime>(request.Restart));
        return Task.FromResult(mapper.Map<ItemGroupRebaseResponse>(request));
    }

    /// <summary>
    /// Enable an item group
    /// </summary>
    /// <param name="request">ItemGroupEnableRequest</param>
    /// <param name="context">call context</param>
    /// <returns>Task</returns>
    public override Task<ItemGroupEnableResponse> SetItemGroupEnable(Proto.ItemGroupEnableRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // Turns the group's cycle on or off according to IsEnabled.
        channel.ItemCache.ItemGroups.Enable(mapper.Map<ItemGroupHandle>(request.Handle), request.IsEnabled);
        return Task.FromResult(mapper.Map<ItemGroupEnableResponse>(request));
    }

    /// <summary>
    /// Change cycle time interval of an item group
    /// </summary>
    /// <param name="request">ItemGroupSetTimeRequest</param>
    /// <param name="context">call context</param>
    /// <returns>Task</returns>
    public override Task<ItemGroupSetTimeResponse> SetItemGroupTime(Proto.ItemGroupSetTimeRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // The new interval is read as milliseconds, so 250 gives a 250 ms cycle.
        channel.ItemCache.ItemGroups.SetTime(mapper.Map<ItemGroupHandle>(request.Handle), TimeSpan.FromMilliseconds(request.IntervalMs));
        return Task.FromResult(mapper.Map<ItemGroupSetTimeResponse>(request));
    }
    #endregion

    #region BulkCommunication
    /// <inheritdoc/>
    public override async Task<BulkReadDefinitionResponse> BulkReadByDefinition(Proto.BulkReadDefinitionRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        var handles = mapper.Map<ItemDefinitionHandle[]>(request.ItemHandles.ToArray());
        // Duplicate handles are read only once.
        var definitions = await channel.ItemCache.ReadAllItemsAsync(handles.Distinct()).ConfigureAwait(false);
        var ret = mapper.Map<BulkReadDefinitionResponse>(request);
        // Restore requested order
        var range = request.ItemHandles.Select(_ => definitions.FirstOrDefault(def => def.Handle.Value == _.Value));
        ret.ItemResponses.AddRange(mapper.Map<ItemDefinitionReadResponse[]>(range));
        return ret;
    }

    /// <inheritdoc/>
    public override Task<BulkReadResponse> BulkReadByItem(Proto.BulkReadRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        var handles = mapper.Map<ItemHandle[]>(request.ItemHandles.ToArray());
        // Reads from the item cache's definitions without going to the device, which is why this
        // call is not asynchronous.
        var definitions = channel.ItemCache.GetDefinitions(handles);
        var ret = mapper.Map<BulkReadResponse>(request);

        ret.ItemResponses.AddRange(mapper.Map<ItemReadResponse[]>(definitions));
        return Task.FromResult(ret);
    }

    /// <inheritdoc/>
    public override async Task<BulkWriteDefinitionResponse> BulkWriteByDefinition(Proto.BulkWriteDefinitionRequest request, ServerCallContext context)
    {
        try
        {
            GetChannel(request.Client, request.HandleChannel, out var channel);
            // The projection is lazy, so mapping runs while WriteValuesAsync enumerates it, and a
            // mapping error lands in the same catch as a write error.
            var values = request.ItemRequests.Select(w => new ItemDefinitionAndValue(mapper.Map<ItemDefinitionHandle>(w.HandleItem), new ItemValue(mapper.Map<object>(w.Value), mapper.Map<ItemDataType>(w.DataType), ErrorCode.None)));
            await channel.ItemCache.WriteValuesAsync(values).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            var res =  mapper.Map<BulkWriteDefinitionResponse>(request);
            foreach (var r in res.ItemResponses)
            {
                // Every entry gets the same code: the exception message parsed as a number, or 0
                // when it is not one. For example, a message of "1" sets Error to 1 on every item.
                r.Error = uint.TryParse(e.Message, out var parsedError) ? parsedError : 0;
            }

            return res;
        }
        return mapper.Map<BulkWriteDefinitionResponse>(request);
    }

    /// <inheritdoc/>
    public override async Task<BulkWriteResponse> BulkWriteByItem(Proto.BulkWriteRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // Unlike BulkWriteByDefinition, any exception here propagates to the caller instead of
        // being turned into error codes.
        await channel.ItemCache.WriteValuesAsync(request.ItemRequests.Select(w => new ItemValueWithHandle(mapper.Map<object>(w.Value), mapper.Map<ItemHandle>(w.HandleItem), mapper.Map<ItemDataType>(w.DataType), ErrorCode.None)).ToArray()).ConfigureAwait(false);
        return mapper.Map<BulkWriteResponse>(request);
    }
    #endregion

    #region ReadWrite Item
    /// <inheritdoc/>
    public override async Task<ItemReadResponse> ReadItem(ItemReadRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // The definition is found by item handle and is read from the device on each call.
        var def  = channel.ItemCache.GetDefinition(mapper.Map<ItemHandle>(request.HandleItem));
        var val  = await def!.ReadValueAsync().ConfigureAwait(false);
        var resp = new ItemReadResponse()
        {
            DataType   = mapper.Map<Proto.ItemDataType>(def.Info.DataType),
            HandleItem = request.HandleItem,
            Value      = mapper.Map<Value>(val.Value),
            Error      = val.Error.Value,
        };
        return resp;
    }

    /// <inheritdoc/>
    public override async Task<ItemDefinitionReadResponse> ReadItemDefinition(ItemDefinitionReadRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // Same as ReadItem, but the definition is found by definition handle.
        var def  = channel.ItemCache.GetDefinition(mapper.Map<ItemDefinitionHandle>(request.HandleItem));
        var val  = await def!.ReadValueAsync().ConfigureAwait(false);
        var resp = new ItemDefinitionReadResponse()
        {
            DataType   = mapper.Map<Proto.ItemDataType>(def.Info.DataType),
            HandleItem = request.HandleItem,
            Value      = mapper.Map<Value>(val.Value),
            Error      = val.Error.Value,
        };
        return resp;
    }

    /// <inheritdoc/>
    public override async Task<ItemWriteResponse> WriteItem(ItemWriteRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        var item = channel.ItemCache.GetDefinition(mapper.Map<ItemHandle>(request.HandleItem));
        // Writes the value with the requested data type; an error thrown by the write reaches the
        // caller.
        await item!.WriteValueAsync(mapper.Map<ItemDataType>(request.DataType), mapper.Map<object>(request.Value)).ConfigureAwait(false);
        return mapper.Map<ItemWriteResponse>(request);
    }

    /// <inheritdoc/>
    public override async Task<ItemDefinitionWriteResponse> WriteItemDefinition(ItemDefinitionWriteRequest request, ServerCallContext context)
    {
        GetChannel(request.Client, request.HandleChannel, out var channel);
        // The response is built before the write so that the catch below can set an error on it.
        var item = channel.ItemCache.GetDefinition(mapper.Map<ItemDefinitionHandle>(request.HandleItem));
        var response = mapper.Map<ItemDefinitionWriteResponse>(request);
        try
        {
            await item!.WriteValueAsync(mapper.Map<ItemDataType>(request.DataType), mapper.Map<object>(request.Value)).ConfigureAwait(false);
        }
        catch (InvalidOperationException e) when (uint.TryParse(e.Message, out var error))
        {
            // The device's error (e.g. 1, parameter not found) goes back in the response, as for a bulk write.
            response.Error = error;
        }

        // Only an InvalidOperationException whose message is a number is caught; any other
        // exception propagates to the caller.
        return response;
    }
    #endregion
}
