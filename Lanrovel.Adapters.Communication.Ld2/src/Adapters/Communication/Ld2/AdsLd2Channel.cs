/*
 * Drives one channel of a local gRPC communication service and turns its calls into synchronous
 * results. Open resolves the server's channel handle, opens the channel, creates one item group
 * and starts the data, channel-state, connection-state and heartbeat streams. Disconnect and
 * ShutDown cancel those streams and wait on latch tasks. Connections are tracked in a locked list.
 * Item definitions get server handles, and AddItems turns them into items held in a handle map
 * that resolves data notifications before OnDataChange is raised. Most calls start the async
 * request on the pool, complete a TaskCompletionSource and block on its Result.
 */
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Value = Lanrovel.AdapterProtocol.gRPC.Generated.Value;
using ItemDataType = Lanrovel.AdapterProtocol.gRPC.Generated.ItemDataType;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// Channel over the local gRPC service. It owns the channel handle, the item-group handle, the
    /// connections and items it has registered, and three notification streams plus a heartbeat
    /// stream that run while the channel is open.
    /// </summary>
    public class AdsLd2Channel : IChannel
    {
        /// <summary>
        /// This is set only by PingRequest. StopLd2Server reads it to decide whether to ask the
        /// service to stop.
        /// </summary>
        private static bool isLd2ServerRunning = false;

        /// <summary>
        /// Gets or sets the <see cref="CommunicationAdapterLd2"/>.
        /// </summary>
        public CommunicationAdapterLd2 Adapter { get; set; }

        /// <summary>
        /// Connections opened through OpenConnection. OpenConnection adds them, RemoveConnection
        /// removes them and Disconnect clears them, each while holding the list's own lock.
        /// UpdateConnectionStateChange copies the list under the same lock so it can match incoming
        /// connection handles.
        /// </summary>
        private readonly List<AdsLd2Connection> connetions = new List<AdsLd2Connection>();

        /// <summary>
        /// Items keyed by the server item handle. AddItems fills this map, RemoveItems drains it,
        /// and ProcessActiveItems uses it to resolve notifications back to items.
        /// </summary>
        private readonly ConcurrentDictionary<int, AdsItem> keyValuePairs = new ConcurrentDictionary<int, AdsItem>();

        private Task<Collection<IResult<IItemDefinition, IItem>>> addItemsTask = null;
        /// <summary>
        /// Cancels the data-received stream. UpdateConnectionStateChange reads the same token, so
        /// one Cancel ends both loops. Open creates a fresh source on each successful open;
        /// Disconnect and ShutDown cancel it.
        /// </summary>
        CancellationTokenSource source;
        /// <summary>
        /// Cancels only the channel-state stream. UpdateChannelState reads its token once, when the
        /// loop starts.
        /// </summary>
        CancellationTokenSource source2;
        /// <summary>
        /// Cancels the heartbeat loop started by StartHeartbeat. It is replaced on each Open,
        /// together with the other two sources.
        /// </summary>
        CancellationTokenSource sourceHeartbeatStream;
        /// <summary>
        /// This field is static and is overwritten by every constructor, so all channels trace
        /// through the tracer of the most recently built instance. The static methods reach it with
        /// ?. because they may run before any channel has been constructed.
        /// </summary>
        private static ITracing tracing;
        /// <summary>
        /// These three fields hold the tasks that Open starts. Shutdown relies on the cancellation
        /// sources and the closure latches rather than on these tasks.
        /// </summary>
        private Task dataReceivedStreamTask;
        private Task channelStateStreamTask;
        private Task connectionStateStreamTask;
        /// <summary>
        /// Closure of task that will get all the data
        /// </summary>
        private Task dataReceivedClosure;
        /// <summary>
        /// Latch for the channel-state stream, the counterpart of dataReceivedClosure.
        /// UpdateChannelState runs it in its finally block, and Disconnect and ShutDown wait on it.
        /// The connection-state stream has no latch, so nothing waits for that loop to end.
        /// </summary>
        private Task channelReceivedClosure;
        /// <summary>
        /// AddItems queues its tasks here. ProcessActiveItems waits for all of them before it
        /// resolves a notification, so a data change never arrives for an item whose handle is not
        /// yet in keyValuePairs.
        /// </summary>
        private readonly ConcurrentQueue<Task> processItemsTaskList = new ConcurrentQueue<Task>();
        /// <summary>
        /// This binary semaphore serializes AddItems calls, so only one add-and-assign sequence is
        /// in flight at a time.
        /// </summary>
        Semaphore semaphore = new Semaphore(1, 1);

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsLd2Channel"/> class.
        /// </summary>
        public AdsLd2Channel(CommunicationAdapterLd2 adapter, string id, string name, int handler)
        {
            // Because the field is shared, constructing a second channel changes the tracer that
            // the first channel writes to.
            tracing = SystemManager.GetTracing(this);
            Adapter = adapter;
            // The Guid round-trip normalizes the id to lowercase with hyphens. It throws
            // FormatException if id is not a Guid.
            Id = new Guid(id).ToString();
            Name = name;
            // This is only the starting value. Open replaces it, through UpdateChannelHandleValue,
            // with the handle the service reports for this Id.
            Handle = handler;
            // The channel starts closed. Only Open, Disconnect and UpdateChannelState change this
            // flag afterwards, apart from the public setter.
            IsOpen = false;
        }

        /// <inheritdoc />
        public ICommunicationAdapter CommunicationAdapter => Adapter;

        /// <inheritdoc />
        public string Id { get; }

        /// <inheritdoc />
        public string Name { get; }

        /// <summary> Gets the channel handle </summary>
        public int Handle { get; private set; }

        /// <summary> Gets the itemGroupHandle handle </summary>
        public int ItemGroupHandle { get; private set; }


        /// <inheritdoc />
        public string GetDisplayName()
        {
            return Name;
        }

        /// <inheritdoc />
        public bool IsOpen { get; set; }

        /// <inheritdoc />
        public string ScanPath { get; set; }

        /// <inheritdoc />
        public bool IsOperational { get; private set; }

        /// <inheritdoc />
        public bool RequiresAuthentication => false;

        /// <inheritdoc/>
        public Credentials DefaultCredentials => new Credentials("EngineeringItf", string.Empty);

        /// <inheritdoc/>
        public Credentials Credentials { get; set; }

        /// <inheritdoc />
        public event EventHandler<CertificateArgs> CertificateValidating;

        /// <summary>
        /// Occurs when the channel state changes.
        /// </summary>
        public event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <summary>
        /// Occurs when any item on the server is changed.
        /// </summary>
        public event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> CloseDataChange;

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> CloseChannelStateChange;

        /// <summary>
        /// This static method asks the service which channels exist for this process. It needs no
        /// open channel, but it does need the shared client to reach the service.
        /// </summary>
        internal static List<ChannelInfo> SearchAvailableChannels()
        {
            // tracing is null until a channel has been constructed, so every trace call in this
            // method goes through ?.
            tracing?.EnterMethod();
            var availableChannels = new List<ChannelInfo>();
            // Most requests in this class identify the caller by the current process id rather
            // than by a channel object.
            var availableChannelRequest = new AvailableChannelsRequest { Client = Process.GetCurrentProcess().Id };
            var searchChannelTcs = new TaskCompletionSource<AvailableChannelsResponse>();
            Task<AvailableChannelsResponse> searchChannelTask = searchChannelTcs.Task;

            // The call is started on the pool and the caller then blocks on the completion source.
            // A failure is passed back through SetException, so .Result throws an
            // AggregateException that wraps the RpcException.
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    var response = await GrpcClient.Instance.CommunicationService.GetAvailableChannelsAsync(availableChannelRequest).ConfigureAwait(false);
                    searchChannelTcs.SetResult(response);
                }
                catch (Exception e)
                {
                    tracing?.Exception(e);
                    searchChannelTcs.SetException(e);
                }
            });
            // This blocks until the service answers. There is no timeout here, so an unresponsive
            // service stalls the caller indefinitely.
            var response = searchChannelTask.Result;
            // Each channel the service reports becomes a ChannelInfo carrying its display name,
            // handle and identification. An empty reply gives an empty list. A failed call has
            // already thrown from Result, because this method has no catch.
            availableChannels.AddRange(response.Channels.Select(channel => new ChannelInfo { DisplayName = channel.DisplayName, Handle = channel.Handle, Identification = channel.Identification }));
            tracing?.LeaveMethod();
            return availableChannels;
        }

        /// <summary>
        /// Call order matters here: handle lookup, channel open, item-group creation, then streams
        /// and heartbeat. Every later request depends on Handle and ItemGroupHandle, which are set
        /// here. Any exception makes the method return false, but IsOpen keeps whatever value it
        /// had when the failure happened.
        /// </summary>
        internal bool Open()
        {
            tracing.EnterMethod();
            try
            {
                // The handle passed to the constructor is replaced by the one the service reports
                // for this Id, so every request below uses the server's value.
                UpdateChannelHandleValue();
                // This request uses the refreshed Handle. If the handle lookup failed, its
                // exception has already jumped to the catch below and no open request is sent.
                var grpcOpenChannelRequest = new ChannelOpenRequest()
                {
                    Client = Process.GetCurrentProcess().Id,
                    HandleChannel = new ChannelHandle { Value = Handle },
                };

                tracing.WriteIf("LD2", "Sending Grpc Open Channel request:=> Client:{0} ChannelHandle: {1}", grpcOpenChannelRequest.Client, grpcOpenChannelRequest.HandleChannel.Value);
                // Create the task and hook up the awaiter for the result
                var openChannelTcs = new TaskCompletionSource<ChannelStateResponse>();
                var openChannelTask = openChannelTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.OpenChannelAsync(grpcOpenChannelRequest).ConfigureAwait(false);
                        openChannelTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        openChannelTcs.SetException(e);
                    }
                });
                // Blocks until the open call finishes. A gRPC failure arrives as an
                // AggregateException, which the outer catch traces before the method returns
                // false.
                var openChannelResponse = openChannelTask.Result;
                // Both Open and Operational count as success. Any other state returns false before
                // the item group and streams are created, which leaves ItemGroupHandle and the
                // cancellation sources unset.
                if (openChannelResponse.State.State == ChannelStateType.Operational || openChannelResponse.State.State == ChannelStateType.Open)
                {
                    IsOpen = true;
                }
                else
                {
                    IsOpen = false;
                    return false;
                }

                // The trace runs only after a successful open. The item group built next starts
                // enabled with a 2000 ms interval. FirstStart is never assigned, so the trace
                // prints its protobuf default.
                tracing.WriteIf("LD2", "Response :=> ChannelHandle: {0} ChannelState: {1}", openChannelResponse.HandleChannel.Value, openChannelResponse.State.State);
                //CreateItemGroupRequest GRPC
                var grpcCreateItemGroupRequest = new ItemGroupCreateRequest
                {
                    Client = Process.GetCurrentProcess().Id,
                    HandleChannel = new ChannelHandle { Value = Handle },
                    IsEnabled = true,
                    IntervalMs = 2000,
                };
                tracing.WriteIf("LD2", "Sending Grpc CreateItemGroup Request:=> Client {0} ChannelHandle:{1} IsEnabled: true Interval:{2} FirstStart:{3}",
                    grpcCreateItemGroupRequest.Client, grpcCreateItemGroupRequest.HandleChannel.Value, grpcCreateItemGroupRequest.IntervalMs, grpcCreateItemGroupRequest.FirstStart);
                var createItemGroupTcs = new TaskCompletionSource<ItemGroupCreateResponse>();
                var createItemGroupTask = createItemGroupTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.CreateItemGroupAsync(grpcCreateItemGroupRequest).ConfigureAwait(false);
                        createItemGroupTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        createItemGroupTcs.SetException(e);
                    }
                });
                var grpcCreateItemGroupResponse = createItemGroupTask.Result;
                // AddItems, SuspendUpdates, ResumeUpdates and Disconnect all address the item
                // group by this handle. If creation failed, Result has thrown and the handle keeps
                // its previous value.
                ItemGroupHandle = grpcCreateItemGroupResponse.Handle.Value;
                tracing.WriteIf("LD2", "Response:=> ItemGroupCreated:{0} ItemGroupHandle:{1}", grpcCreateItemGroupResponse.Created, grpcCreateItemGroupResponse.Handle.Value);

                //Starting tasks for notifications
                source = new CancellationTokenSource();
                // New sources on every successful open mean that a channel reopened after
                // Disconnect gets tokens that are not yet cancelled.
                source2 = new CancellationTokenSource();
                sourceHeartbeatStream = new CancellationTokenSource();
                // These empty, never-started tasks act as latches. The stream loops run them
                // synchronously in their finally blocks, and Disconnect waits on them to know that
                // each stream has exited.
                dataReceivedClosure = new Task(() => { });
                channelReceivedClosure = new Task(() => { });
                // MoveAndProcessStream is async void, so Task.Run completes at its first await.
                // The task does not track how long the stream lives; the closure latch does that.
                dataReceivedStreamTask = Task.Run(MoveAndProcessStream);
                // StartNew over an async void method returns as soon as the first await is
                // reached, so this task does not represent the life of the stream.
                channelStateStreamTask = Task.Factory.StartNew(UpdateChannelState);
                // This third stream watches connection open and close notifications. It has no
                // latch of its own and stops when source is cancelled.
                connectionStateStreamTask = Task.Run(UpdateConnectionStateChange);
                // The heartbeat starts last, after all three notification streams have been
                // launched.
                StartHeartbeat();
            }
            catch (Exception ex)
            {
                tracing.Exception(ex);
                return false;
            }
            // Control reaches this point only on the success path, where IsOpen was just set to
            // true.
            return IsOpen;
        }

        private void UpdateChannelHandleValue()
        {
            // The service expects the channel id upper-cased and wrapped in braces. For example,
            // "1b2c…" becomes "{1B2C…}".
            var getChannelHandleRequest = new ChannelHandleRequest { ChannelId = $"{{{Id.ToUpper()}}}" };
            // This uses the same pattern as the rest of the class: the async call runs on the
            // pool, its outcome is copied into the completion source, and the caller blocks below.
            var channelHandleTcs = new TaskCompletionSource<ClientHandleResponse>();
            var channelHandleTask = channelHandleTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    var response = await GrpcClient.Instance.CommunicationService.GetChannelHandleValueAsync(getChannelHandleRequest).ConfigureAwait(false);
                    channelHandleTcs.SetResult(response);
                }
                catch (Exception e)
                {
                    channelHandleTcs.SetException(e);
                }
            });

            // The reported handle overwrites the constructor value. A failed lookup throws out of
            // Result before the assignment, so Handle stays unchanged.
            Handle = channelHandleTask.Result.Handle;
        }

        /// <summary>
        /// Each heartbeat message is echoed back through ConfirmAlive. The loop ends when
        /// sourceHeartbeatStream is cancelled, and that cancellation surfaces as an exception on
        /// the unobserved task.
        /// </summary>
        private void StartHeartbeat()
        {
            // Each ConfirmAlive call is awaited before the next heartbeat message is read, so the
            // replies go out one at a time and in order.
            _ = _taskFactory.StartNew(async () =>
            {
                // The using block disposes the streaming call when the loop ends, whether the
                // stream finished or the token cancelled it.
                using (var call = GrpcClient.Instance.CommunicationService.HeartbeatStream(new HeartbeatRequest()))
                {
                    while (await call.ResponseStream.MoveNext(sourceHeartbeatStream.Token).ConfigureAwait(false))
                    {
                        var response = call.ResponseStream.Current;
                        // confirm the message
                        _ = await GrpcClient.Instance.CommunicationService.ConfirmAliveAsync(new ConfirmAliveRequest
                        {
                            Message = response.Message,
                        }).ConfigureAwait(false);
                    }
                }
            });
        }

        /// <summary>
        /// Closing sends the channel close first. Only a reply showing the channel is no longer
        /// open leads on to clearing connections, closing the item group and stopping the streams.
        /// </summary>
        internal bool Disconnect()
        {
            tracing.EnterMethod();
            try
            {
                // The channel close uses the current Handle, which Open refreshed from the
                // service.
                var grpcCloseChannelRequest = new ChannelCloseRequest
                {
                    Client = Process.GetCurrentProcess().Id,
                    HandleChannel = new ChannelHandle { Value = Handle },
                };
                tracing.WriteIf("LD2", "Sending Grpc CloseChannel Request:=> Client: {0} ChannelHandle: {1}",
                    grpcCloseChannelRequest.Client, grpcCloseChannelRequest.HandleChannel.Value);
                var closeChannelTcs = new TaskCompletionSource<ChannelStateResponse>();
                var closeChannelTask = closeChannelTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.CloseChannelAsync(grpcCloseChannelRequest).ConfigureAwait(false);
                        closeChannelTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        closeChannelTcs.SetException(e);
                    }
                });
                // This blocks until the close call finishes. A gRPC failure throws here, and the
                // outer catch returns IsOpen unchanged.
                var grpcCloseChannelResponse = closeChannelTask.Result;
                // If the service still reports the channel as Open or Operational, the method
                // returns at once. In that case connections, the item group and the streams are
                // left untouched.
                if (grpcCloseChannelResponse.State.State == ChannelStateType.Open || grpcCloseChannelResponse.State.State == ChannelStateType.Operational)
                {
                    // The server still considers the channel open, so the local flag follows it
                    // and true is returned. Callers read true as a sign that the close did not
                    // happen.
                    IsOpen = true;
                    return IsOpen;
                }
                // From this point the channel counts as closed locally, even if the item-group
                // close or the stream shutdown below goes wrong.
                IsOpen = false;
                tracing.WriteIf("LD2", "Response: State:{0} ChannelHandle:{1}", grpcCloseChannelResponse.State.State, grpcCloseChannelResponse.HandleChannel.Value);
                // Connection objects are dropped locally even though no per-connection close is
                // sent here.
                lock (connetions)
                {
                    connetions.Clear();
                }
                // The request names both the item group created in Open and the channel that owns
                // it.
                var grpcCloseItemGroupRequest = new ItemGroupCloseRequest
                {
                    Client = Process.GetCurrentProcess().Id,
                    Handle = new ItemGroupHandle { Value = ItemGroupHandle },
                    HandleChannel = new ChannelHandle { Value = Handle }
                };

                tracing.WriteIf("LD2", "Sending Grpc ItemGroupClose Request:=> Client:{0} ItemGroupHandle:{1} ChannelHandle:{2}",
                    grpcCloseItemGroupRequest.Client, grpcCloseItemGroupRequest.Handle.Value, grpcCloseItemGroupRequest.HandleChannel.Value);
                var itemGroupCloseTcs = new TaskCompletionSource<ItemGroupCloseResponse>();
                var itemGroupCloseTask = itemGroupCloseTcs.Task;
                // The item-group close is fire-and-forget: nothing waits on itemGroupCloseTask,
                // and its failure is never observed.
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.CloseItemGroupAsync(grpcCloseItemGroupRequest).ConfigureAwait(false);
                        itemGroupCloseTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        itemGroupCloseTcs.SetException(e);
                    }
                });
                //Closing Task for Notification Streams
                source.Cancel();
                // Cancelling source ends both the data stream and the connection-state stream.
                // source2 ends the channel-state stream, and the heartbeat source ends the
                // heartbeat loop.
                source2.Cancel();
                sourceHeartbeatStream.Cancel();
                // Wait blocks until the stream loop's finally has run the latch. If Open never got
                // as far as creating the latches, these fields are null and the exception is
                // swallowed by the catch below.
                dataReceivedClosure.Wait();
                // Once both waits return, the data and channel-state loops have left their finally
                // blocks, so no more OnDataChange or channel-state events come from them.
                channelReceivedClosure.Wait();
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }
            tracing.LeaveMethod();
            // After a completed close this returns false. Here false means the channel is closed,
            // which is the opposite of Open, where false means failure.
            return IsOpen;
        }

        /// <summary>
        /// A scan lists connections reachable through this channel. Any failure is traced and
        /// yields an empty collection instead of an exception.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IConnection> GetAvailableConnections(string path)
        {
            tracing.EnterMethod(path);
            var connectionsList = new List<AdsLd2Connection>();
            var availableConnectionsRequest = new AvailableConnectionsRequest();
            availableConnectionsRequest.Client = Process.GetCurrentProcess().Id;
            // The scan is addressed by the current channel handle, so Open must have refreshed
            // Handle before this call is useful.
            availableConnectionsRequest.HandleChannel = new ChannelHandle() { Value = this.Handle };
            // The scan path carries the credentials appended as "path/user/password". With no
            // credentials it becomes "path//".
            availableConnectionsRequest.ScanPath = path + "/" + this.Credentials?.Username + "/" + this.Credentials?.Password;
            try
            {
                tracing.WriteIf("LD2", "Sending Grpc GetAvailableConnections Request:=> Client:{0} ChannelHandle:{1} ScanPath:{2} ",
                    availableConnectionsRequest.Client,
                    availableConnectionsRequest.HandleChannel,
                    path);
                var getAvailableConnectionsTcs = new TaskCompletionSource<AvailableConnectionsResponse>();
                var getAvailableConnectionsTask = getAvailableConnectionsTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.GetAvailableConnectionsAsync(availableConnectionsRequest).ConfigureAwait(false);
                        getAvailableConnectionsTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        getAvailableConnectionsTcs.SetException(e);
                    }
                });
                // Blocks until the scan reply arrives. A failure throws here and is caught below,
                // before any connection has been built.
                var grpcGetAvailableConnectionsResponse = getAvailableConnectionsTask.Result;
                // The connection list is built for tracing only. The fields run together without
                // separators, for example "Id: xConnectionHandle: 3SupportsFileAccess: True".
                string connectionInfo = grpcGetAvailableConnectionsResponse.Connections.Aggregate("", (current, item) => current + "Id: " + item.Id + "ConnectionHandle: " + item.Handle.Value.ToString() + "SupportsFileAccess: " + item.SupportsFileAccess.ToString() + "\n");
                tracing.WriteIf("LD2", "Response: ChannelHandle: {0} Connection Info:\n {1}", grpcGetAvailableConnectionsResponse.HandleChannel, connectionInfo);
                // The handles come from the scan. These connections are not added to connetions
                // until OpenConnection runs.
                connectionsList.AddRange(grpcGetAvailableConnectionsResponse.Connections.Select(connection => new AdsLd2Connection(this, connection.Id) { ConnectionHandle = connection.Handle.Value }));
            }
            catch (Exception e)
            {
                // AddRange is the last step in the try, so the returned list holds either every
                // scanned connection or none of them.
                tracing.Exception(e);
            }
            tracing.LeaveMethod(connectionsList);
            // The read-only wrapper keeps callers from changing the list. The connections inside
            // are new objects, separate from the ones in connetions.
            return new Lanrovel.Engineering.ReadOnlyCollection<IConnection>(connectionsList);
        }

        /// <summary>
        /// CreateConnection looks up a single connection by address. It uses the same
        /// address/user/password layout as the scan path, for example "addr/user/pass", or "addr//"
        /// when no credentials are set.
        /// </summary>
        internal IConnection CreateConnection(string connectionId)
        {
            tracing.EnterMethod(connectionId);
            // The connection object exists before the request is sent, so the method returns a
            // connection even when the lookup fails.
            var cnn = new AdsLd2Connection(this, connectionId);
            var grpcGetConnectionRequest = new GetConnectionRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle() { Value = Handle },
                Address = connectionId + "/" + this.Credentials?.Username + "/" + this.Credentials?.Password
            };
            try
            {
                tracing.WriteIf("LD2", "Sending Grpc GetConnection Request:=> Client:{0} ChannelHandle:{1} Address:{2} ",
                    grpcGetConnectionRequest.Client,
                    grpcGetConnectionRequest.HandleChannel,
                    connectionId);
                var createConnectionTcs = new TaskCompletionSource<GetConnectionResponse>();
                var createConnectionTask = createConnectionTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.GetConnectionAsync(grpcGetConnectionRequest).ConfigureAwait(false);
                        createConnectionTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        createConnectionTcs.SetException(e);
                    }
                });
                var grpcGetConnectionResponse = createConnectionTask.Result;

                // The server's handle replaces the default one. Later item and file calls send
                // this handle to address the device.
                cnn.ConnectionHandle = grpcGetConnectionResponse.Info.Handle.Value;
                tracing.WriteIf("LD2", "Response: ChannelHandle: {0} Id: {1} ConnectionHandle: {2} ",
                    grpcGetConnectionResponse.HandleChannel.Value,
                    grpcGetConnectionResponse.Info.Id,
                    grpcGetConnectionResponse.Info.Handle.Value);
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }
            // ScanPath is updated even when the request failed. In that case the returned
            // connection keeps its default handle.
            ScanPath = connectionId;
            tracing.LeaveMethod(connectionId);
            // The returned connection is not added to connetions. That happens only when
            // OpenConnection succeeds.
            return cnn;
        }

        /// <summary>
        /// Opening takes two requests. GetConnection refreshes the connection handle from its
        /// access path, then OpenOrCloseConnection with DoOpen true asks the service to open it.
        /// The server's IsOpen answer drives the local state and the result.
        /// </summary>
        internal IResult<IConnection, bool> OpenConnection(IConnection connection)
        {
            tracing.EnterMethod(connection);
            // Only AdsLd2Connection instances carry the handle and access path this method needs.
            // Any other IConnection throws ArgumentException with the message
            // "connectionInstance".
            var adsLd2Connection = connection as AdsLd2Connection;
            if (adsLd2Connection == null)
            {
                throw new ArgumentException("connectionInstance");
            }
            // The lookup uses the connection's AccessPath rather than its Id.
            var grpcGetConnectionRequest = new GetConnectionRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle() { Value = Handle },
                Address = adsLd2Connection.AccessPath
            };
            tracing.WriteIf("LD2", "Sending Grpc GetConnection Request:=> Client:{0} ChannelHandle:{1} Address:{2} ",
                    grpcGetConnectionRequest.Client,
                    grpcGetConnectionRequest.HandleChannel,
                    grpcGetConnectionRequest.Address);
            // This is a synchronous call outside the try, so an RpcException here propagates to
            // the caller instead of producing a false result.
            var grpcGetConnectionResponse = GrpcClient.Instance.CommunicationService.GetConnection(grpcGetConnectionRequest);
            tracing.WriteIf("LD2", "Response: ChannelHandle: {0} Id: {1} ConnectionHandle: {2} ",
                    grpcGetConnectionResponse.HandleChannel.Value,
                    grpcGetConnectionResponse.Info.Id,
                    grpcGetConnectionResponse.Info.Handle.Value);
            // Overwriting the handle means a value taken from an earlier scan is replaced by the
            // one the service returns now, before the open request uses it.
            adsLd2Connection.ConnectionHandle = grpcGetConnectionResponse.Info.Handle.Value;
            // DoOpen true asks the service to open the connection. RemoveConnection sends the same
            // request type with DoOpen false.
            var grpcOpenCloseConnectionRequest = new ConnectionOpenCloseRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle { Value = Handle },
                DoOpen = true,
                HandleConnection = new ConnectionHandle { Value = adsLd2Connection.ConnectionHandle }
            };
            try
            {
                tracing.WriteIf("LD2", "Sending Grpc OpenOrCloseConnection Request:=> Client:{0} ChannelHandle:{1} DoOpen:{2} ConnectionHandle:{3} ",
                    grpcOpenCloseConnectionRequest.Client,
                    grpcOpenCloseConnectionRequest.HandleChannel.Value,
                    grpcOpenCloseConnectionRequest.DoOpen,
                    grpcOpenCloseConnectionRequest.HandleConnection.Value);

                var openCloseResponseTcs = new TaskCompletionSource<ConnectionOpenCloseResponse>();
                var openCloseResponseTask = openCloseResponseTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.OpenOrCloseConnectionAsync(grpcOpenCloseConnectionRequest).ConfigureAwait(false);
                        openCloseResponseTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        openCloseResponseTcs.SetException(e);
                    }
                });
                // Blocks until the service answers. A failure throws here, the catch below returns
                // a false result, and connetions stays unchanged.
                var grpcOpenCloseConnectionResponse = openCloseResponseTask.Result;


                // The local connection follows the server's answer. Even a reply of not open is
                // recorded with Close rather than being ignored.
                if (grpcOpenCloseConnectionResponse.IsOpen)
                {
                    adsLd2Connection.Open();
                }
                else
                {
                    adsLd2Connection.Close();
                }
                tracing.WriteIf("LD2", "Response: ChannelHandle: {0} ConnectionHandle: {1} IsOpen: {2} IsExchangedDevice: {3}",
                    grpcOpenCloseConnectionResponse.HandleChannel.Value,
                    grpcOpenCloseConnectionResponse.HandleConnection.Value,
                    grpcOpenCloseConnectionResponse.IsOpen,
                    grpcOpenCloseConnectionResponse.IsExchangedDevice);
                // Remove-then-add moves an already known connection to the end of the list. Either
                // way the list holds it exactly once, and UpdateConnectionStateChange can find it
                // by handle.
                lock (connetions)
                {
                    if (!connetions.Contains(adsLd2Connection))
                    {
                        connetions.Add(adsLd2Connection);
                    }
                    else
                    {
                        connetions.Remove(adsLd2Connection);
                        connetions.Add(adsLd2Connection);
                    }
                }
                // This mirrors the server's IsOpen flag. The local connection has already been
                // opened or closed above to match it.
                IResult<IConnection, bool> result = grpcOpenCloseConnectionResponse.IsOpen ? new Result<IConnection, bool>(adsLd2Connection, true) : new Result<IConnection, bool>(adsLd2Connection, false);
                // The traced result is the same object that is returned.
                tracing.LeaveMethod(result);
                return result;
            }
            catch (Exception e)
            {
                tracing.Exception(e);
                // When the open request fails, the connection keeps its refreshed handle but is
                // neither opened locally nor added to connetions.
                return new Result<IConnection, bool>(adsLd2Connection, false);
            }
        }


        /// <inheritdoc />
        public void RemoveConnection(IConnection connection)
        {
            // Removal takes three steps: close the connection on the server, then, if it really
            // closed, remove it there and drop it locally.
            tracing.EnterMethod(connection);
            var adsLd2Connection = connection as AdsLd2Connection;
            if (adsLd2Connection == null)
            {
                // Any IConnection other than AdsLd2Connection throws ArgumentException with the
                // message "adsLd2Connection".
                throw new ArgumentException(nameof(adsLd2Connection));
            }
            // Connections that were never opened through OpenConnection are ignored silently.
            if (connetions.Contains(adsLd2Connection))
            {
                // The close is addressed by the connection handle that OpenConnection last stored.
                var grpcOpenCloseConnectionRequest = new ConnectionOpenCloseRequest
                {
                    Client = Process.GetCurrentProcess().Id,
                    HandleChannel = new ChannelHandle { Value = Handle },
                    DoOpen = false,
                    HandleConnection = new ConnectionHandle { Value = adsLd2Connection.ConnectionHandle }
                };
                try
                {
                    tracing.WriteIf("LD2", "Sending Grpc OpenOrCloseConnection Request:=> Client:{0} ChannelHandle:{1} DoOpen:{2} ConnectionHandle:{3} ",
                    grpcOpenCloseConnectionRequest.Client, grpcOpenCloseConnectionRequest.HandleChannel.Value, grpcOpenCloseConnectionRequest.DoOpen, grpcOpenCloseConnectionRequest.HandleConnection.Value);
                    var openCloseTcs = new TaskCompletionSource<ConnectionOpenCloseResponse>();
                    var openCloseTask = openCloseTcs.Task;
                    _ = _taskFactory.StartNew(async () =>
                    {
                        try
                        {
                            var response = await GrpcClient.Instance.CommunicationService.OpenOrCloseConnectionAsync(grpcOpenCloseConnectionRequest).ConfigureAwait(false);
                            openCloseTcs.SetResult(response);
                        }
                        catch (Exception e)
                        {
                            openCloseTcs.SetException(e);
                        }
                    });
                    // Blocks until the close reply arrives. A failure throws here and is traced by
                    // the outer catch, which leaves the connection open locally and still in the
                    // list.
                    var grpcOpenOrCloseConnectionResponse = openCloseTask.Result;
                    // If the service keeps the connection open after the close request, it is
                    // reopened locally and stays in connetions.
                    if (grpcOpenOrCloseConnectionResponse.IsOpen)
                    {
                        // The server refused to close the connection, so the remove request is
                        // skipped.
                        adsLd2Connection.Open();
                    }
                    else
                    {
                        // The remove request is sent only after the server has confirmed the
                        // connection is closed.
                        var grpcRemoveConnectionRequest = new RemoveConnectionRequest
                        {
                            Client = Process.GetCurrentProcess().Id,
                            HandleChannel = new ChannelHandle { Value = Handle },
                            HandleConnection = new ConnectionHandle { Value = adsLd2Connection.ConnectionHandle }

                        };
                        var removeConnectionTcs = new TaskCompletionSource<RemoveConnectionResponse>();
                        var removeConnectionTask = removeConnectionTcs.Task;
                        // The connection is dropped locally whether or not the service removes it.
                        _ = _taskFactory.StartNew(async () =>
                        {
                            try
                            {
                                var response = await GrpcClient.Instance.CommunicationService.RemoveConnectionAsync(grpcRemoveConnectionRequest).ConfigureAwait(false);
                                removeConnectionTcs.SetResult(response);
                            }
                            catch (Exception e)
                            {
                                removeConnectionTcs.SetException(e);
                            }
                        });
                        // The local close and the list removal happen while the remove request may
                        // still be in flight.
                        adsLd2Connection.Close();
                        lock (connetions)
                        {
                            connetions.Remove(adsLd2Connection);
                        }
                        // Waiting for the service's answer keeps a late remove from dropping the
                        // connection when the same address is opened again right after.
                        removeConnectionTask.Wait();
                    }
                    // This trace reports the close reply, not the result of the remove request.
                    tracing.WriteIf("LD2", "Response: ChannelHandle: {0} ConnectionHandle: {1} IsOpen: {2} IsExchangedDevice: {3}", grpcOpenOrCloseConnectionResponse.HandleChannel.Value,
                        grpcOpenOrCloseConnectionResponse.HandleConnection.Value, grpcOpenOrCloseConnectionResponse.IsOpen, grpcOpenOrCloseConnectionResponse.IsExchangedDevice);
                }
                catch (Exception e)
                {
                    // A failed remove shows up here through Wait after the connection is already
                    // closed and out of the list. It is only traced, and the caller sees no error.
                    tracing.Exception(e);
                }
                tracing.LeaveMethod();
            }
        }


        /// <summary>
        /// Scanning returns one dictionary of settings per property bag the service reports. A
        /// failure returns whatever bags were collected before it, possibly none.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IDictionary<string, object>> Scan()
        {
            tracing.EnterMethod();
            var resultResponse = new Collection<IDictionary<string, object>>();
            // Only the channel handle addresses the scan. No connection is involved.
            var scanRequest = new ScanRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle { Value = Handle }
            };
            tracing.WriteIf("LD2", "Sending Grpc Scan Request:=> Client:{0} ChannelHandle:{1}", scanRequest.Client, scanRequest.HandleChannel.Value);
            try
            {
                var scanTaskTcs = new TaskCompletionSource<ScanResponse>();
                var scanTask = scanTaskTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.ScanAsync(scanRequest).ConfigureAwait(false);
                        scanTaskTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        scanTaskTcs.SetException(e);
                    }
                });
                // A failed scan request throws here, so the result collection stays empty.
                var grpcScanResponse = scanTask.Result;

                tracing.WriteIf("LD2", "Response:");
                // Each property bag becomes its own dictionary. A duplicate key within one bag
                // makes Add throw, and the catch below then ends the scan with the bags collected
                // so far.
                grpcScanResponse.Settings.ToList().ForEach(propertyBag =>
                {
                    IDictionary<string, object> items = new Dictionary<string, object>();
                    propertyBag.Bag.ToList().ForEach(item =>
                    {
                        // The value is converted twice, once for the trace and once for the
                        // dictionary. A conversion failure gives a bare object in both places
                        // instead of throwing.
                        tracing.WriteIf("LD2", "Response: Key :{0} Value:{1} ", item.Key, GetResultFromResponse(item.Value.Value, item.Value.DataType));
                        items.Add(item.Key, GetResultFromResponse(item.Value.Value, item.Value.DataType));
                    });
                    // Each bag is added only after all its entries went in, so a bag that fails
                    // partway is left out.
                    resultResponse.Add(items);
                });
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }

            tracing.LeaveMethod(resultResponse);
            // An empty collection can mean the scan failed or that the service reported no
            // settings.
            return new Lanrovel.Engineering.ReadOnlyCollection<IDictionary<string, object>>(resultResponse);
        }

        /// <summary>
        /// Registers one definition with the service and stores the returned definition handle on
        /// it. AddItems and the definition reads and writes depend on that handle.
        /// </summary>
        internal IItemDefinition CreateItemDefinition(IItemDefinition adsItemDefinition)
        {
            tracing.EnterMethod(adsItemDefinition);
            // A null argument throws ArgumentException rather than ArgumentNullException.
            if (adsItemDefinition == null)
            {
                throw new ArgumentException(nameof(adsItemDefinition));
            }
            // No catch wraps the blocking Result below, so any failure reaches the caller.
            var createDefinitionTcs = new TaskCompletionSource<IItemDefinition>();
            Task<IItemDefinition> createDefinitionTask = createDefinitionTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    // The cast assumes an AdsItemDefinition. Any other type makes itemDefinition
                    // null, and the resulting NullReferenceException is rethrown from .Result
                    // wrapped in an AggregateException.
                    var itemDefinition = adsItemDefinition as AdsItemDefinition;
                    var createItemDefinitionRequest = new CreateItemDefinitionRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleConnection = new ConnectionHandle { Value = itemDefinition.ConnectionHandle },
                        HandleChannel = new ChannelHandle { Value = Handle }
                    };
                    // The definition's Index and SubIndex become the address's Major and Minor
                    // parts, sent together with the gRPC data type, active flag and byte length.
                    createItemDefinitionRequest.Configs.Add(new ItemDefinitionConfiguration
                    {
                        Address = new ItemAddress
                        {
                            Major = itemDefinition.Index,
                            Minor = itemDefinition.SubIndex
                        },
                        DataType = itemDefinition.ItemDataTypeGrpc,
                        IsActive = itemDefinition.IsActive,
                        ByteLength = itemDefinition.ByteLength
                    });
                    tracing.WriteIf("LD2",
                        "Sending Grpc CreateItemDefinitions Request:=> Client:{0} ChannelHandle:{1} ConnectionHandle:{2} Configs:[ Address:{3}:{4} DataType:{5} IsActive:{6} ]",
                            createItemDefinitionRequest.Client, createItemDefinitionRequest.HandleChannel.Value, createItemDefinitionRequest.HandleConnection.Value, itemDefinition.Index,
                            itemDefinition.SubIndex, itemDefinition.ItemDataTypeGrpc, itemDefinition.IsActive);
                    var response = await GrpcClient.Instance.CommunicationService.CreateItemDefinitionsAsync(createItemDefinitionRequest).ConfigureAwait(false);
                    // Exactly one config is sent, so only Infos[0] is read. The handle is stored
                    // on the definition so later reads, writes and AddItems can refer to it.
                    tracing.WriteIf("LD2", "Response:{0}",response.Infos[0].HandleItemDefinition);
                    itemDefinition.ItemHandleGrpc = response.Infos[0].HandleItemDefinition;
                    createDefinitionTcs.SetResult(itemDefinition);
                }
                catch (Exception e)
                {
                    createDefinitionTcs.SetException(e);
                }
            });
            // The returned object is the same definition instance that was passed in, now carrying
            // ItemHandleGrpc.
            var createdDefinition = createDefinitionTask.Result;
            // Result is read again here. It is the same completed task, so this returns the same
            // definition.
            tracing.LeaveMethod(createDefinitionTask.Result);
            return createdDefinition;
        }

        /// <summary>
        /// One batch goes through AddItems, then AssignToItemGroup, and the reply is matched back
        /// to the definitions. Successful items enter keyValuePairs, so later notifications can
        /// find them by handle. The caller gets one result per matched definition.
        /// </summary>
        internal Collection<IResult<IItemDefinition, IItem>> AddItems(IList<IItemDefinition> itemDefinitions)
        {
            try
            {
                // WaitOne sits inside the try, so Release always runs. If WaitOne itself threw,
                // Release would still run and could push the count above one.
                semaphore.WaitOne();

                // This trace runs after the semaphore is taken, so the time spent waiting for
                // another batch is not traced.
                tracing.EnterMethod(itemDefinitions);
                var addItemsTcs = new TaskCompletionSource<Collection<IResult<IItemDefinition, IItem>>>();
                // This local shadows the addItemsTask field; the field is never assigned.
                Task<Collection<IResult<IItemDefinition, IItem>>> addItemsTask = addItemsTcs.Task;
                // The work runs on the pool while this thread holds the semaphore and blocks on
                // Result below.
                _ = _taskFactory.StartNew(async () =>
                {
                    Collection<IResult<IItemDefinition, IItem>> result = new Collection<IResult<IItemDefinition, IItem>>();
                    try
                    {
                        // A null list completes with a null result. An empty list instead fails at
                        // itemDefinitions[0] with an exception.
                        if (itemDefinitions == null)
                        {
                            addItemsTcs.SetResult(null);
                            return;
                        }
                        // definitions collects only trace text. It lists every definition,
                        // including those that have no handle.
                        StringBuilder definitions = new StringBuilder();
                        // Every definition in the batch is assumed to belong to the same
                        // connection as the first one, because only that connection's handle is
                        // sent.
                        int connectionHandle = (itemDefinitions[0] as AdsItemDefinition).connection.ConnectionHandle;
                        // Example: definitions with handles 5 and 7 and one without a handle
                        // produce a request of [5, 7]. Only the first two can get results.
                        RepeatedField<ItemDefinitionHandle> itemDefinitionHandles = new RepeatedField<ItemDefinitionHandle>();
                        foreach (AdsItemDefinition itemDefinition in itemDefinitions)
                        {
                            definitions.AppendLine($"Parameter:({itemDefinition.Index}:{itemDefinition.SubIndex}) ItemDefinitionHandle: {itemDefinition.ItemHandleGrpc}");
                            // Definitions without a server handle, meaning CreateItemDefinition
                            // was never called, are left out of the request and get no result
                            // entry.
                            if (itemDefinition.ItemHandleGrpc != null)
                                itemDefinitionHandles.Add(itemDefinition.ItemHandleGrpc);
                        }

                        // The request ties the batch to one channel, one connection and the item
                        // group created in Open.
                        var grpcAddItemsRequest = new AddItemsRequest
                        {
                            Client = Process.GetCurrentProcess().Id,
                            HandleChannel = new ChannelHandle { Value = Handle },
                            HandleConnection = new ConnectionHandle { Value = connectionHandle },
                            ItemGroup = new ItemGroupHandle { Value = ItemGroupHandle }
                        };

                        grpcAddItemsRequest.HandleDefinitions.AddRange(itemDefinitionHandles);
                        tracing.WriteIf("LD2", "Sending Grpc AddItems Request => Client:{0} ChannelHandle:{1} ConnectionHandle:{2} ItemGroupHandle:{3}", grpcAddItemsRequest.Client,
                            grpcAddItemsRequest.HandleChannel.Value, grpcAddItemsRequest.HandleConnection.Value, grpcAddItemsRequest.ItemGroup.Value);
                        tracing.WriteIf("LD2", "HandleDefinitions:{0}", definitions);
                        // The service returns one entry per created item, each pairing a new item
                        // handle with the definition handle it came from.
                        var response = await GrpcClient.Instance.CommunicationService.AddItemsAsync(grpcAddItemsRequest).ConfigureAwait(false);

                        // Assignment goes to the same item group that Open created. SuspendUpdates
                        // and ResumeUpdates switch that group on and off.
                        var grpcAssignItemToItemGroupRequest = new ItemGroupBulkAssignRequest
                        {
                            Client = Process.GetCurrentProcess().Id,
                            Handle = new ItemGroupHandle { Value = ItemGroupHandle },
                            HandleChannel = new ChannelHandle { Value = Handle }
                        };

                        // Every returned item handle is assigned, including entries that carry a
                        // nonzero error.
                        foreach (var item in response.Handles)
                        {
                            grpcAssignItemToItemGroupRequest.ItemHandles.Add(item.HandleItem);
                        }
                        // The new items are assigned to the channel's item group; that group is
                        // what drives the data-change notifications.
                        await GrpcClient.Instance.CommunicationService.AssignToItemGroupAsync(grpcAssignItemToItemGroupRequest).ConfigureAwait(false);
                        foreach (var itemValue in response.Handles)
                        {

                            // Server results are matched to definitions by definition handle; a
                            // definition without a handle, left out of the request, matches none.
                            var itemDefinition = itemDefinitions.Cast<AdsItemDefinition>().FirstOrDefault(adsItem => adsItem.ItemHandleGrpc?.Value == itemValue.HandleDefintion.Value);
                            if (itemDefinition != null)
                            {
                                tracing.WriteIf("LD2", "Parameter:({0}:{1}) ItemHandle: {2} ItemDefinitionHandle:{3} Value:{4} Error:{5}", itemDefinition.Index,
                                    itemDefinition.SubIndex, itemValue.HandleItem, itemDefinition.ItemHandleGrpc.Value, itemValue.Value, itemValue.Error);
                                // Each AdsItem is built from its definition and the server's
                                // handle pair. ReadItem and WriteItem later take the handle and
                                // data type from that pair.
                                var item = new AdsItem(itemDefinition, itemValue);
                                // If the handle is already registered, the existing item is kept
                                // in the map, but the new instance is still returned to the
                                // caller.
                                if (!keyValuePairs.TryGetValue(item.ItemHandle.Value, out var adsItem))
                                {
                                    // TryAdd can still fail if another thread registers the same
                                    // handle between the check and the add. The map then keeps the
                                    // other instance.
                                    keyValuePairs.TryAdd(item.ItemHandle.Value, item);
                                }
                                // Error 0 means success. Any other code produces a result with no
                                // item and that error code.
                                result.Add(itemValue.Error == 0 ? new Result<IItemDefinition, IItem>(itemDefinition, item) : new Result<IItemDefinition, IItem>(itemDefinition, null, itemValue.Error));
                            }
                            else
                            {
                                tracing.WriteIf("LD2", "ItemHandle Not Matching: ItemHandle: {0} ItemDefinitionHandle:{1} Value:{2} Error:{3}", itemValue.HandleItem,
                                    itemValue.HandleDefintion, itemValue.Value, itemValue.Error);
                                tracing.Error("ItemHandle Not Matching: ItemHandle: {0} ItemDefinitionHandle:{1} Value:{2} Error:{3}", itemValue.HandleItem, itemValue.HandleDefintion, itemValue.Value, itemValue.Error);
                            }
                        }
                        // The result holds only definitions that matched a returned handle, so it
                        // can be shorter than the input.
                        addItemsTcs.SetResult(result);
                    }
                    catch (Exception e)
                    {
                        addItemsTcs.SetException(e);
                    }
                });
                // The task is queued so that data-change processing waits until these items are
                // registered.
                processItemsTaskList.Enqueue(addItemsTask);
                // Result blocks until the batch finishes. The semaphore stays held until then, so
                // a concurrent AddItems waits until this batch is both registered and queued.
                return addItemsTask.Result;
            }
            finally
            {

                // Release runs on every path, including when Result throws for a failed batch.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Runs once for each notification for this channel, in arrival order, as chained by
        /// MoveAndProcessStream. It resolves item handles and raises OnDataChange.
        /// </summary>
        private void ProcessActiveItems(ItemDataChangeResponse response)
        {
            // The field is readonly and initialized, so this guard never triggers.
            if (processItemsTaskList == null)
                return;

            try
            {
                // This blocks the notification worker until every pending AddItems has finished.
                // Faults are logged and do not stop processing.
                Task.WhenAll(processItemsTaskList).Wait();
            }
            catch (AggregateException e)
            {
                tracing.Exception(e);
            }
            while (processItemsTaskList.TryDequeue(out var _)) ;
            // The queue was emptied just before this point, so the next notification waits only on
            // AddItems calls queued after it.
            tracing.WriteIf("LD2", "Received Data from Grpc Server:");
            var results = new Collection<IResult<IItem, object>>();
            foreach (var value in response.Values)
            {
                AdsItem item = null;
                // The conversion happens before the handle lookup, so values for unknown handles
                // are still converted, and the trace shows the converted value.
                object itemValue = GetResultFromResponse(value.Value, value.DataType);
                // Handles are matched against the item handles that AddItems registered, not
                // against definition handles.
                int itemHandle = value.HandleItem.Value;
                // Handles not present in the map leave item null and end up in the error trace
                // below.
                if (keyValuePairs.ContainsKey(itemHandle) && !keyValuePairs.TryGetValue(itemHandle, out item))
                {
                    item = null;
                }
                if (item != null)
                {
                    // Error 0 means success. The converted value goes into the result together
                    // with the item.
                    if (value.Error == 0)
                    {
                        tracing.WriteIf("LD2", "Element present in active items:({0}:{1}) ItemHandle:{2} ItemDefHandle:{3} Value:{4} Data-type:{5} Error:{6}",
                        item.itemDefinitionAdsLd2.Index, item.itemDefinitionAdsLd2.SubIndex, item.ItemHandle.Value, item.itemDefinitionAdsLd2.ItemHandleGrpc.Value, itemValue, item.itemDefinitionAdsLd2.ItemDataType, item.ItemValueWithHandlePair.Error);
                        results.Add(new Result<IItem, object>(item, itemValue));
                    }
                    else
                    {
                        tracing.WriteIf("LD2", "Element present in active items:({0}:{1}) ItemHandle:{2} ItemDefHandle:{3} Value:{4} Data-type:{5} Error:{6}",
                       item.itemDefinitionAdsLd2.Index, item.itemDefinitionAdsLd2.SubIndex, item.ItemHandle.Value, item.itemDefinitionAdsLd2.ItemHandleGrpc.Value, itemValue, item.itemDefinitionAdsLd2.ItemDataType, item.ItemValueWithHandlePair.Error);
                        tracing.Error("Element present in active items:({0}:{1}) ItemHandle:{2} ItemDefHandle:{3} Value:{4} Data-type:{5} Error:{6}",
                       item.itemDefinitionAdsLd2.Index, item.itemDefinitionAdsLd2.SubIndex, item.ItemHandle.Value, item.itemDefinitionAdsLd2.ItemHandleGrpc.Value, itemValue, item.itemDefinitionAdsLd2.ItemDataType, item.ItemValueWithHandlePair.Error);
                        // A nonzero error gives a result with no value that carries the service's
                        // error code.
                        results.Add(new Result<IItem, object>(item, null, value.Error));
                    }
                }
                else
                {
                    // Unknown handles produce trace and error output only. They add no result, so
                    // the event can carry fewer results than the notification had values.
                    tracing.WriteIf("LD2", "Element present in active items: ItemHandle:{0} Value:{1} DataType:{2} Error:{3}", value.HandleItem, value.Value, value.DataType, value.Error);
                    tracing.Error("Element present in active items: ItemHandle:{0} Value:{1} DataType:{2} Error:{3}", value.HandleItem, value.Value, value.DataType, value.Error);
                }

            }
            // A result set is built even when no handler is attached; only the event raise is
            // skipped.
            if (OnDataChange!=null)// check if there are handlers
            {
                // Even when no value matched, the event is raised with an empty collection.
                OnDataChange?.Invoke(this, new OnDataChangeEventArgs(this, new Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, object>>(results)));
            }
        }

        /// <summary>
        /// Drops items from the local handle map and then asks the service to remove them. The
        /// result for each item records whether it was still in the map.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IList<IItem> items)
        {
            tracing.EnterMethod(items);
            // Results are collected in input order, one per item.
            Collection<IResult<IItem, bool>> resultCollection = new Collection<IResult<IItem, bool>>();
            var removeItemsTcs = new TaskCompletionSource<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>>>();
            Task<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>>> removeItemsTask = removeItemsTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    foreach (var item in items)
                    {
                        // Local map entries are removed before the server request. If the request
                        // fails, the items are gone locally but may still exist on the server.
                        var itemHandle = (item as AdsItem).ItemHandle.Value;
                        // If another thread removes the key between ContainsKey and TryRemove,
                        // TryRemove returns false and the result carries a null item.
                        if (keyValuePairs.ContainsKey(itemHandle))
                        {
                            var val = keyValuePairs.TryRemove(itemHandle, out var removedItem);
                            resultCollection.Add(val ? new Result<IItem, bool>(removedItem, true) : new Result<IItem, bool>(removedItem, false));
                        }
                        else
                        {
                            // An item that is not in the map gets a false result but is still sent
                            // to the server below.
                            resultCollection.Add(new Result<IItem, bool>(item, false));
                        }
                    }
                    // The connection handle is taken from the first item only. An empty list
                    // throws at items[0], and that exception reaches the caller through Result.
                    var grpcRemoveItemRequest = new RemoveItemsRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle },
                        HandleConnection = new ConnectionHandle { Value = (items[0].Connection as AdsLd2Connection).ConnectionHandle },
                    };
                    StringBuilder itemValue = new StringBuilder(string.Empty);
                    foreach (var item in items)
                    {
                        var adsItem = item as AdsItem;
                        itemValue.AppendLine($"Parameter:({ adsItem.itemDefinitionAdsLd2.Index}:{ adsItem.itemDefinitionAdsLd2.SubIndex}) ItemHandle: {adsItem.ItemHandle}");
                        // The request sends every item's handle, whatever the map said.
                        grpcRemoveItemRequest.ItemHandles.Add((item as AdsItem).ItemHandle);
                    }
                    tracing.WriteIf("LD2", "Sending Grpc Remove Items Request:=> Client:{0} ChannelHandle:{1} ConnectionHandle:{2} ",
                    grpcRemoveItemRequest.Client, grpcRemoveItemRequest.HandleChannel.Value, grpcRemoveItemRequest.HandleConnection.Value);
                    tracing.WriteIf("LD2", "Remove Items: {0}", itemValue);
                    // The reply lists the handles the server removed. It is only traced and does
                    // not change the results, which reflect the local map.
                    var grpcRemoveItemResponse = await GrpcClient.Instance.CommunicationService.RemoveItemsAsync(grpcRemoveItemRequest).ConfigureAwait(false);
                    StringBuilder removedHandles = new StringBuilder(string.Empty);
                    foreach (var item in grpcRemoveItemResponse.ItemHandles)
                    {
                        removedHandles.Append($" {item.Value}");
                    }
                    tracing.WriteIf("LD2", "Response:=> Removed ItemHandles: {0}", removedHandles);
                    // The results describe only the local map removal. A server-side failure would
                    // instead surface as an exception from Result.
                    Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>> collection = new Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>>(resultCollection);
                    removeItemsTcs.SetResult(collection);
                }
                catch (Exception e)
                {
                    removeItemsTcs.SetException(e);
                }
            });
            // Result is read twice. The first read blocks and, for a failed task, throws before
            // the return.
            tracing.LeaveMethod(removeItemsTask.Result);
            return removeItemsTask.Result;
        }

        /// <summary>
        /// Reads the current value of a single definition by its definition handle. No item needs
        /// to exist for this.
        /// </summary>
        internal IResult<IItemDefinition, object> ReadItemDefinition(IItemDefinition adsItemDefinition)
        {
            tracing.EnterMethod(adsItemDefinition);
            var readItemDefinitionTcs = new TaskCompletionSource<IResult<IItemDefinition, object>>();
            Task<IResult<IItemDefinition, object>> readItemDefinitionTask = readItemDefinitionTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    // The as-cast can give null for other types. The ?. operators below keep the
                    // trace and the request building from dereferencing it.
                    var itemDefinition = adsItemDefinition as AdsItemDefinition;
                    var grpcReadItemDefinitionRequest = new ItemDefinitionReadRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle },
                        HandleItem = itemDefinition?.ItemHandleGrpc
                    };

                    tracing.WriteIf("LD2", "Sending Grpc ReadItemDefinition Request:=> Client:{0} ChannelHandle:{1} ItemHandle:{2} ",
                        grpcReadItemDefinitionRequest?.Client, grpcReadItemDefinitionRequest?.HandleChannel?.Value, grpcReadItemDefinitionRequest?.HandleItem?.Value);
                    // The response carries value, data type and error, which are converted below.
                    var grpcReadItemDefinitionResponse = await GrpcClient.Instance.CommunicationService.ReadItemDefinitionAsync(grpcReadItemDefinitionRequest).ConfigureAwait(false);
                    tracing.WriteIf("LD2", "Response: Parameter:({0}:{1}) Value : {2} DataType:{3} Error:{4}", itemDefinition?.Index, itemDefinition?.SubIndex,
                        grpcReadItemDefinitionResponse.Value, grpcReadItemDefinitionResponse.DataType, grpcReadItemDefinitionResponse.Error);
                    // Error 0 gives the converted value. Any other code gives a result with no
                    // value and that error.
                    var results = grpcReadItemDefinitionResponse.Error == 0 ?
                    new Result<IItemDefinition, object>(itemDefinition, GetResultFromResponse(grpcReadItemDefinitionResponse.Value, grpcReadItemDefinitionResponse.DataType)) :
                    new Result<IItemDefinition, object>(itemDefinition, null, grpcReadItemDefinitionResponse.Error);
                    readItemDefinitionTcs.SetResult(results);
                }
                catch (Exception e)
                {
                    readItemDefinitionTcs.SetException(e);
                }
            });
            // A failure rethrows from Result as an AggregateException, because there is no outer
            // catch.
            tracing.LeaveMethod(readItemDefinitionTask.Result);
            return readItemDefinitionTask.Result;

        }

        /// <summary>
        /// Reads many definitions in one bulk request and pairs the replies with the inputs by
        /// position.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, object>> ReadItemDefinitions(IList<IItemDefinition> itemDefinitions)
        {
            tracing.EnterMethod(itemDefinitions);
            var readItemDefinitionsTcs = new TaskCompletionSource<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, object>>>();
            Task<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, object>>> readItemDefinitionsTask = readItemDefinitionsTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    StringBuilder itemDefinitionsString = new StringBuilder(string.Empty);
                    var grpcReadItemDefinitionRequest = new BulkReadDefinitionRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle }
                    };
                    // The foreach casts each element to AdsItemDefinition, so any other type
                    // throws InvalidCastException, which faults the whole batch.
                    foreach (AdsItemDefinition item in itemDefinitions)
                    {
                        var itemHandle = item.ItemHandleGrpc;
                        // The handle is added even when it is null, because no filtering happens
                        // here.
                        grpcReadItemDefinitionRequest.ItemHandles.Add(itemHandle);
                        itemDefinitionsString.Append($"({item.Index}:{item.SubIndex}) => {itemHandle}");
                    }
                    tracing.WriteIf("LD2", "Sending Grpc ReadItemDefinitions Request:=> Client:{0} ChannelHandle:{1} Parameter:{2} ",
                        grpcReadItemDefinitionRequest.Client, grpcReadItemDefinitionRequest.HandleChannel.Value, itemDefinitionsString);
                    var grpcReadItemResponse = await GrpcClient.Instance.CommunicationService.BulkReadByDefinitionAsync(grpcReadItemDefinitionRequest).ConfigureAwait(false);
                    tracing.WriteIf("LD2", "Response");
                    // Results follow the order of itemDefinitions.
                    Collection<IResult<IItemDefinition, object>> resultValue = new Collection<IResult<IItemDefinition, object>>();
                    // Responses are matched by position. The code assumes the service returns one
                    // response per handle, in request order.
                    for (int itemCount = 0; itemCount < itemDefinitions.Count; itemCount++)
                    {
                        // Fewer responses than definitions make this indexer throw, and the whole
                        // batch fails.
                        var itemValue = GetResultFromResponse(grpcReadItemResponse.ItemResponses[itemCount].Value, grpcReadItemResponse.ItemResponses[itemCount].DataType);
                        var result = grpcReadItemResponse.ItemResponses[itemCount].Error == 0 ?
                            new Result<IItemDefinition, object>(itemDefinitions[itemCount], itemValue) :
                            new Result<IItemDefinition, object>(itemDefinitions[itemCount], null, grpcReadItemResponse.ItemResponses[itemCount].Error);
                        tracing.WriteIf("LD2", "({0}:{1}) Value:{2} Error:{3} ",
                                ((AdsItemDefinition)itemDefinitions[itemCount]).Index, ((AdsItemDefinition)itemDefinitions[itemCount]).SubIndex, itemValue,
                                grpcReadItemResponse.ItemResponses[itemCount].Error);
                        resultValue.Add(result);
                    }
                    // The caller receives one result per input definition, in input order.
                    Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, object>> readonycollection = new Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, object>>(resultValue);
                    readItemDefinitionsTcs.SetResult(readonycollection);
                }
                catch (Exception e)
                {
                    readItemDefinitionsTcs.SetException(e);
                }
            });
            var readResults = readItemDefinitionsTask.Result;
            tracing.LeaveMethod(readResults);
            return readResults;
        }

        /// <summary>
        /// Reads one item through the handle stored on its ItemValueWithHandlePair, which comes
        /// from AddItems.
        /// </summary>
        internal IResult<IItem, object> ReadItem(IItem item)
        {
            tracing.EnterMethod(item);
            var readItemTcs = new TaskCompletionSource<IResult<IItem, object>>();
            Task<IResult<IItem, object>> readItemTask = readItemTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    // A non-AdsItem argument makes adsItem null, and the request building throws.
                    // The failure rethrows from Result.
                    var adsItem = item as AdsItem;
                    var grpcReadItem = new ItemReadRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle },
                        HandleItem = adsItem.ItemValueWithHandlePair.HandleItem,
                    };
                    tracing.WriteIf("LD2", "Sending Grpc ReadItem Request:=> Client:{0} ChannelHandle:{1} Parameter:({2}:{3}) ItemHandle:{4}", grpcReadItem.Client,
                        grpcReadItem.HandleChannel.Value, adsItem.itemDefinitionAdsLd2.Index, adsItem.itemDefinitionAdsLd2.SubIndex, grpcReadItem.HandleItem.Value);
                    var grpcReadItemResponse = await GrpcClient.Instance.CommunicationService.ReadItemAsync(grpcReadItem).ConfigureAwait(false);
                    tracing.WriteIf("LD2", "Response: ItemHandle:{0} Value: {1} DataType:{2} Error:{3} ", grpcReadItemResponse.HandleItem, grpcReadItemResponse.Value,
                        grpcReadItemResponse.DataType, grpcReadItemResponse.Error);
                    // As in the definition read, error 0 gives a value and any other code gives no
                    // value together with the error code.
                    var results = grpcReadItemResponse.Error == 0 ?
                        new Result<IItem, object>(item, GetResultFromResponse(grpcReadItemResponse.Value, grpcReadItemResponse.DataType)) :
                        new Result<IItem, object>(item, null, grpcReadItemResponse.Error);
                    readItemTcs.SetResult(results);
                }
                catch (Exception e)
                {
                    readItemTcs.SetException(e);
                }
            });
            tracing.LeaveMethod(readItemTask.Result);
            return readItemTask.Result;
        }

        /// <summary>
        /// Reads a batch of items in one bulk request. Results are paired with the items by
        /// position.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, object>> ReadItems(IList<IItem> items)
        {
            tracing.EnterMethod(items);
            var readItemTcs = new TaskCompletionSource<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, object>>>();
            Task<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, object>>> readItemTask = readItemTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    StringBuilder itemString = new StringBuilder(string.Empty);
                    Collection<IResult<IItem, object>> resultValue = new Collection<IResult<IItem, object>>();
                    var grpcReadItems = new BulkReadRequest
                    {

                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle }
                    };

                    // The foreach casts each element to AdsItem, so other IItem types fault the
                    // batch.
                    foreach (AdsItem item in items)
                    {
                        var itemHandle = item.ItemValueWithHandlePair.HandleItem;
                        grpcReadItems.ItemHandles.Add(itemHandle);
                        itemString.AppendLine($"Parameter:({item.itemDefinitionAdsLd2.Index}:{item.itemDefinitionAdsLd2.SubIndex}) ItemHandle:{item.ItemHandle}");
                    }
                    tracing.WriteIf("LD2", "Sending Grpc BulkReadByItem Request:=> Client:{0} ChannelHandle:{1} Items:{2}", grpcReadItems.Client,
                        grpcReadItems.HandleChannel.Value, itemString);
                    var grpcReadItemsResponse = await GrpcClient.Instance.CommunicationService.BulkReadByItemAsync(grpcReadItems).ConfigureAwait(false);
                    tracing.WriteIf("LD2", "Response:");
                    // Results are paired with items by index, so the response order must match the
                    // order of the request handles.
                    for (int itemCount = 0; itemCount < items.Count; itemCount++)
                    {
                        IResult<IItem, object> result;
                        if (grpcReadItemsResponse.ItemResponses[itemCount].Error == 0)
                        {
                            // The value is converted twice here, once for the trace and once for
                            // the result.
                            tracing.WriteIf("LD2", "ItemHandle: {0} Value:{1} ", grpcReadItemsResponse.ItemResponses[itemCount].HandleItem.Value,
                                GetResultFromResponse(grpcReadItemsResponse.ItemResponses[itemCount].Value, grpcReadItemsResponse.ItemResponses[itemCount].DataType));
                            result = new Result<IItem, object>(items[itemCount], GetResultFromResponse(grpcReadItemsResponse.ItemResponses[itemCount].Value, grpcReadItemsResponse.ItemResponses[itemCount].DataType));

                        }
                        else
                        {
                            tracing.WriteIf("LD2", "ItemHandle: {0} Error:{1} ", grpcReadItemsResponse.ItemResponses[itemCount].HandleItem.Value, grpcReadItemsResponse.ItemResponses[itemCount].Error);
                            tracing.Error("ItemHandle: {0} Error:{1} ", grpcReadItemsResponse.ItemResponses[itemCount].HandleItem.Value, grpcReadItemsResponse.ItemResponses[itemCount].Error);
                            // Failed entries keep their position in the results, so the output
                            // always has one entry per input.
                            result = new Result<IItem, object>(items[itemCount], null, grpcReadItemsResponse.ItemResponses[itemCount].Error);
                        }
                        resultValue.Add(result);
                    }
                    Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, object>> resultCollection = new Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, object>>(resultValue);
                    readItemTcs.SetResult(resultCollection);
                }
                catch (Exception e)
                {
                    readItemTcs.SetException(e);
                }
            });
            tracing.LeaveMethod(readItemTask.Result);
            return readItemTask.Result;
        }

        /// <summary>
        /// Writes one value to a definition. The value is converted by the definition's own gRPC
        /// data type.
        /// </summary>
        internal IResult<IItemDefinition, bool> WriteItemDefinition(IItemDefinition itemDefinition, object value)
        {
            tracing.EnterMethod(itemDefinition, value);
            var writeDefinitionTcs = new TaskCompletionSource<IResult<IItemDefinition, bool>>();
            Task<IResult<IItemDefinition, bool>> writeDefinitionTask = writeDefinitionTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    // The type used for conversion and the handle both come from the definition,
                    // so CreateItemDefinition must have run first for the handle to be set.
                    var definition = itemDefinition as AdsItemDefinition;
                    var writeRequest = new ItemDefinitionWriteRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle },
                        DataType = definition.ItemDataTypeGrpc,
                        HandleItem = definition.ItemHandleGrpc,
                        Value = CreateWriteValue(definition, value)
                    };
                    var response = await GrpcClient.Instance.CommunicationService.WriteItemDefinitionAsync(writeRequest).ConfigureAwait(false);
                    // Error 0 maps to true. Any other code maps to false together with that error.
                    var result = response.Error == 0 ? new Result<IItemDefinition, bool>(itemDefinition, true) : new Result<IItemDefinition, bool>(itemDefinition, false, response.Error);
                    writeDefinitionTcs.SetResult(result);
                }
                catch (Exception e)
                {
                    writeDefinitionTcs.SetException(e);
                }
            });
            // A conversion failure in CreateWriteValue rethrows, faults the task, and reaches the
            // caller from Result.
            tracing.LeaveMethod(writeDefinitionTask.Result);
            return writeDefinitionTask.Result;
        }

        /// <summary>
        /// Writes many definitions in one bulk request, in the dictionary's key order, and pairs
        /// the replies with keys by that same order.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, bool>> WriteItemDefinitions(IDictionary<IItemDefinition, object> itemValues)
        {
            tracing.EnterMethod(itemValues);
            var writeDefinitionsTcs = new TaskCompletionSource<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, bool>>>();
            Task<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, bool>>> writeDefinitionsTask = writeDefinitionsTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    var writeRequets = new BulkWriteDefinitionRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle },
                    };
                    // ElementAt on Keys is O(n) per step, which makes the loop quadratic. Results
                    // are paired by the same index, so the dictionary's key order must not change
                    // during the call.
                    for (int index = 0; index < itemValues.Count; index++)
                    {
                        // The key is read back by index, and its value is then looked up by key,
                        // so each key is paired with its own value.
                        var def = itemValues.Keys.ElementAt(index) as AdsItemDefinition;
                        itemValues.TryGetValue(def, out var itemValue);
                        var singleWriteRequet = new ItemDefinitionWriteRequest
                        {
                            Client = Process.GetCurrentProcess().Id,
                            HandleChannel = new ChannelHandle { Value = Handle },
                            DataType = def.ItemDataTypeGrpc,
                            HandleItem = def.ItemHandleGrpc,
                            Value = CreateWriteValue(def, itemValue)
                        };
                        // Requests are added in key order. The reply loop below relies on that
                        // order.
                        writeRequets.ItemRequests.Add(singleWriteRequet);
                    }
                    var response = await GrpcClient.Instance.CommunicationService.BulkWriteByDefinitionAsync(writeRequets).ConfigureAwait(false);
                    var resultValue = new Collection<IResult<IItemDefinition, bool>>();
                    // Responses are paired with keys by index. Fewer responses than keys makes the
                    // indexer throw.
                    for (var itemCount = 0; itemCount < itemValues.Count; itemCount++)
                    {
                        // Example: keys A, B and C with replies of errors 0, 5 and 0 give results
                        // (A, true), (B, false, 5) and (C, true).
                        var result = response.ItemResponses[itemCount].Error == 0 ? new Result<IItemDefinition, bool>(itemValues.Keys.ElementAt(itemCount), true) : new Result<IItemDefinition, bool>(itemValues.Keys.ElementAt(itemCount), false, response.ItemResponses[itemCount].Error);
                        resultValue.Add(result);
                    }
                    var resultCollection = new Lanrovel.Engineering.ReadOnlyCollection<IResult<IItemDefinition, bool>>(resultValue);
                    writeDefinitionsTcs.SetResult(resultCollection);
                }
                catch (Exception e)
                {
                    writeDefinitionsTcs.SetException(e);
                }
            });
            tracing.LeaveMethod(writeDefinitionsTask.Result);
            return writeDefinitionsTask.Result;
        }

        /// <summary>
        /// Writes one item. The data type comes from the item's server pair rather than from its
        /// definition.
        /// </summary>
        internal IResult<IItem, bool> WriteItem(IItem item, object value)
        {
            tracing.EnterMethod(item, value);
            var writeItemTcs = new TaskCompletionSource<IResult<IItem, bool>>();
            Task<IResult<IItem, bool>> writeItemTask = writeItemTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    var adsItem = item as AdsItem;
                    // GetValueOfItemValue converts by the pair's DataType, so for that type a
                    // DateTime value must already be a Timestamp and an array must already be a
                    // byte array.
                    var writeRequest = new ItemWriteRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle },
                        HandleItem = adsItem.ItemValueWithHandlePair.HandleItem,
                        DataType = adsItem.ItemValueWithHandlePair.DataType,
                        Value = GetValueOfItemValue(adsItem, value)
                    };

                    var response = await GrpcClient.Instance.CommunicationService.WriteItemAsync(writeRequest).ConfigureAwait(false);
                    // Error 0 maps to true. Any other code maps to false together with the error.
                    var results = response.Error == 0 ? new Result<IItem, bool>(item, true) : new Result<IItem, bool>(item, false, response.Error);
                    writeItemTcs.SetResult(results);
                }
                catch (Exception e)
                {
                    writeItemTcs.SetException(e);
                }
            });
            tracing.LeaveMethod(writeItemTask.Result);
            return writeItemTask.Result;
        }

        /// <summary>
        /// Writes many items in one bulk request and matches replies by item handle rather than by
        /// position.
        /// </summary>
        internal Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>> WriteItems(IDictionary<IItem, object> itemValues)
        {
            tracing.EnterMethod(itemValues);
            var writeItemTcs = new TaskCompletionSource<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>>>();
            Task<Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>>> writeItemTask = writeItemTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    var bulkWriteRequest = new BulkWriteRequest
                    {
                        Client = Process.GetCurrentProcess().Id,
                        HandleChannel = new ChannelHandle { Value = Handle }
                    };
                    // Requests are built in the dictionary's enumeration order.
                    foreach (var keyValuePair in itemValues)
                    {
                        var item = keyValuePair.Key as AdsItem;
                        if (itemValues.TryGetValue(item, out object value))
                        {
                            var singleWriteRequest = new ItemWriteRequest
                            {
                                Client = Process.GetCurrentProcess().Id,
                                HandleChannel = new ChannelHandle { Value = Handle },
                                HandleItem = item.ItemValueWithHandlePair.HandleItem,
                                DataType = item.ItemValueWithHandlePair.DataType,
                                Value = GetValueOfItemValue(item, value)
                            };
                            bulkWriteRequest.ItemRequests.Add(singleWriteRequest);
                        }
                    }
                    // The reply can list fewer items than were sent, which gives fewer results.
                    var response = await GrpcClient.Instance.CommunicationService.BulkWriteByItemAsync(bulkWriteRequest).ConfigureAwait(false);
                    var resultCollection = new Collection<IResult<IItem, bool>>();
                    foreach (var itemValue in response.ItemResponses)
                    {
                        // Responses are matched back to items by item handle, so unmatched
                        // responses are dropped and duplicates resolve to the first item found.
                        var itemObj = itemValues.Select(item => item.Key as AdsItem).FirstOrDefault(currentItem => currentItem?.ItemValueWithHandlePair.HandleItem.Value == itemValue.HandleItem.Value);
                        // Replies whose handle matches no key are dropped without a trace.
                        if (itemObj != null)
                        {
                            var result = itemValue.Error == 0 ? new Result<IItem, bool>(itemObj, true) : new Result<IItem, bool>(itemObj, false, itemValue.Error);
                            resultCollection.Add(result);
                        }
                    }
                    // The results follow the order of the replies, not the order of the keys.
                    Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>> resultReadOnlyCollection = new Lanrovel.Engineering.ReadOnlyCollection<IResult<IItem, bool>>(resultCollection);
                    writeItemTcs.SetResult(resultReadOnlyCollection);
                }
                catch (Exception e)
                {
                    writeItemTcs.SetException(e);
                }
            });
            tracing.LeaveMethod(writeItemTask.Result);
            return writeItemTask.Result;
        }

        /// <summary>
        /// This runs for the life of the channel. Notifications for other channels on the shared
        /// stream are skipped. Processing is chained so that notifications are handled one at a
        /// time and in arrival order.
        /// </summary>
        private async void MoveAndProcessStream()
        {
            // The notification request names only this process. The handle check below narrows the
            // stream to this channel.
            tracing.EnterMethod();
            // processingTask is always the tail of the chain, the last notification task started
            // or queued.
            Task processingTask = null;
            try
            {
                using (var call = GrpcClient.Instance.CommunicationService.NotifyOnDataReceived(new EmptyRequest { Client = Process.GetCurrentProcess().Id }))
                {
                    while (await call.ResponseStream.MoveNext(source.Token).ConfigureAwait(false))
                    {
                        // value is declared inside the loop, so each queued task captures its own
                        // notification.
                        var value = call.ResponseStream.Current;
                        if (value.HandleChannel.Value == Handle)
                        {
                            if (processingTask == null)
                            {
                                // The first notification starts the chain. Every later one waits
                                // for the previous one, so ProcessActiveItems never runs
                                // concurrently with itself.
                                processingTask = Task.Factory.StartNew(() => ProcessActiveItems(value));
                            }
                            else
                            {
                                // The task is created without starting it, so it can be started
                                // now or later by the previous task's continuation.
                                var notificationTask = new Task(() => ProcessActiveItems(value));
                                // If the previous task finishes between this check and
                                // ContinueWith, the continuation still runs, because ContinueWith
                                // on a completed task schedules it at once.
                                if (!processingTask.IsCompleted)
                                {
                                    // When the previous task is still running, the new task is
                                    // started as its continuation and becomes the tail of the
                                    // chain.
                                    processingTask?.ContinueWith(t => notificationTask.Start());
                                    processingTask = notificationTask;
                                }
                                else
                                {
                                    // The previous task has already finished, so the new one
                                    // starts right away and becomes the tail.
                                    notificationTask.Start();
                                    processingTask = notificationTask;
                                }
                            }
                        }
                    }
                }
            }
            catch (RpcException)
            {
                // Cancellation or a broken stream with no notifications ever processed returns
                // without raising CloseDataChange. The finally block still releases the latch.
                if (processingTask == null)
                {
                    return;
                }
                if (processingTask.IsCompleted)
                {
                    // The last notification is already handled, so the close is reported at once.
                    CloseDataChange?.Invoke(this, new ChannelEventArgs(this));
                }
                else
                {
                    // CloseDataChange is raised only after the last queued notification has been
                    // processed.
                    processingTask?.ContinueWith(t => CloseDataChange?.Invoke(this, new ChannelEventArgs(this)));
                }
            }
            finally
            {
                // Running the latch in finally guarantees that Disconnect's Wait returns however
                // the loop ends. The status check prevents a second run, which would throw.
                if (dataReceivedClosure != null && dataReceivedClosure.Status != TaskStatus.RanToCompletion)
                {
                    dataReceivedClosure?.RunSynchronously();
                }
            }
            // Only RpcException is caught. Any other exception leaves the method after the finally
            // block has run the latch.
            tracing.LeaveMethod();
        }

        private async void UpdateChannelState()
        {
            tracing.EnterMethod();
            // The token is read once at start, so the loop keeps following the source that existed
            // when Open launched it.
            var token = source2.Token;
            try
            {
                using (var call = GrpcClient.Instance.CommunicationService.NotifyOnChannelStateChange(new EmptyRequest() { Client = Process.GetCurrentProcess().Id }))
                {
                    while (await call.ResponseStream.MoveNext(token).ConfigureAwait(false))
                    {
                        var resultResponse = call.ResponseStream.Current;
                        // This trace runs before the handle check, so states for every channel of
                        // the process get logged.
                        tracing.WriteIf("LD2", "Channel Handle:{0} State:{1}", resultResponse.HandleChannel.Value, resultResponse.State.State);
                        // Only states for this channel are applied. StateChanged decides whether
                        // subscribers are told.
                        if (resultResponse.HandleChannel.Value == Handle && resultResponse != null)
                        {
                            // StateChanged comes from the service. The local IsOperational is
                            // updated even when it is false, but the event is raised only when it
                            // is true.
                            bool result = resultResponse.State.StateChanged;
                            switch (resultResponse.State.State)
                            {
                                case ChannelStateType.Operational:
                                case ChannelStateType.Open:
                                    // Open and Operational both count as operational here, just as
                                    // they both count as success in Open.
                                    IsOperational = true;
                                    break;
                                case ChannelStateType.Undefined:
                                case ChannelStateType.Closed:
                                case ChannelStateType.Disposed:
                                    // Values not listed in this switch leave IsOperational
                                    // unchanged.
                                    IsOperational = false;
                                    break;
                            }
                            if (result)
                            {
                                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(this));
                            }
                        }
                    }
                }
            }

            catch (RpcException e)
            {
                // Only an unavailable service marks the channel closed. Any RPC failure, including
                // cancellation from Disconnect, clears IsOperational and raises both events.
                if (e.StatusCode == StatusCode.Unavailable)
                {
                    // IsOpen is cleared only for Unavailable. Any other RPC status, cancellation
                    // included, leaves it as it was.
                    IsOpen = false;
                }
                IsOperational = false;
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(this));
                // Subscribers see ChannelStateChanged first, then CloseChannelStateChange.
                CloseChannelStateChange?.Invoke(this, new ChannelEventArgs(this));
            }
            catch (Exception e)
            {
                // Non-RPC failures are only traced. Neither event is raised and IsOperational
                // keeps its last value.
                tracing.Exception(e);
            }
            finally
            {
                if (channelReceivedClosure != null && channelReceivedClosure.Status != TaskStatus.RanToCompletion)
                {
                    // Running the latch here releases Disconnect's wait on channelReceivedClosure
                    // on every path out of the loop.
                    channelReceivedClosure?.RunSynchronously();
                }
            }
            tracing.LeaveMethod();
        }

        private async void UpdateConnectionStateChange()
        {
            tracing.EnterMethod();
            try
            {
                // The stream ends with the data stream, when Disconnect cancels it; however the loop
                // ends, the call is disposed, so it does not keep the client from shutting down.
                using var response = GrpcClient.Instance.CommunicationService.NotifyOnConnectionChange(new EmptyRequest() { Client = Process.GetCurrentProcess().Id });
                while (await response.ResponseStream.MoveNext(source.Token).ConfigureAwait(false))
                {
                    {
                        // Each notification carries one connection handle and that connection's
                        // open flag.
                        var result = response.ResponseStream.Current;
                        // A copy taken under the lock, as other threads open, remove and clear
                        // connections meanwhile.
                        AdsLd2Connection[] knownConnections;
                        lock (connetions)
                        {
                            knownConnections = connetions.ToArray();
                        }
                        // Connections are matched by ConnectionHandle. The first match in list
                        // order wins.
                        var connection = knownConnections.FirstOrDefault(c => c.ConnectionHandle == result.HandleConnection.Value);
                        // An unknown handle changes no connection, but the operational state below
                        // is still recomputed from the known ones.
                        if (connection != null)
                        {
                            if (result.IsOpen)
                            {
                                connection.Open();
                            }
                            else
                            {
                                connection.Close();
                            }

                        }
                        // The channel is operational as long as at least one known connection is
                        // open. ChannelStateChanged is raised on every notification whether the
                        // state changed or not.
                        if (!knownConnections.Any(c => c.IsOpen))
                        {
                            // Example: with two known connections, one closing while the other
                            // stays open keeps IsOperational true. An empty list always gives
                            // false.
                            IsOperational = false;
                            ChannelStateChanged?.Invoke(this, new ChannelEventArgs(this));
                        }
                        else
                        {
                            IsOperational = true;
                            ChannelStateChanged?.Invoke(this, new ChannelEventArgs(this));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures and cancellation end the loop here with a trace only. No close event is
                // raised for this stream.
                tracing.Exception(e);
            }
            tracing.LeaveMethod();
        }

        /// <summary>
        /// Disabling the item group stops data-change notifications without removing any items.
        /// ResumeUpdates turns them back on.
        /// </summary>
        internal void SuspendUpdates()
        {
            // The request reuses the item group handle from Open. Before a successful Open, that
            // handle is still its default.
            tracing.EnterMethod();
            var itemGroupEnableRequest = new ItemGroupEnableRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle { Value = Handle },
                Handle = new ItemGroupHandle { Value = ItemGroupHandle },
                IsEnabled = false
            };

            try
            {
                tracing.WriteIf("LD2", "Sending Grpc SetItemGroupEnable Request:=> Client:{0} ChannelHandle:{1} ItemGroupHandle:{2} IsEnabled:{3} ",
                itemGroupEnableRequest.Client, itemGroupEnableRequest.HandleChannel.Value, itemGroupEnableRequest.Handle.Value, itemGroupEnableRequest.IsEnabled);
                var itemGroupTcs = new TaskCompletionSource<ItemGroupEnableResponse>();
                var itemGroupTask = itemGroupTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.SetItemGroupEnableAsync(itemGroupEnableRequest).ConfigureAwait(false);
                        itemGroupTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        itemGroupTcs.SetException(e);
                    }
                });
                // Blocks until the service answers. A failure is traced and not rethrown, so
                // callers cannot tell whether updates stopped.
                var grpcItemGroupEnableResponse = itemGroupTask.Result;
                tracing.WriteIf("LD2", "Response: IsEnabled:{0}", grpcItemGroupEnableResponse.IsEnabled);
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }
            tracing.LeaveMethod();
        }

        /// <summary>
        /// Mirrors SuspendUpdates with IsEnabled true. Failures are likewise only traced.
        /// </summary>
        internal void ResumeUpdates()
        {
            tracing.EnterMethod();
            var itemGroupEnableRequest = new ItemGroupEnableRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle { Value = Handle },
                Handle = new ItemGroupHandle { Value = ItemGroupHandle },
                IsEnabled = true
            };

            try
            {
                tracing.WriteIf("LD2", "Sending Grpc SetItemGroupEnable Request:=> Client:{0} ChannelHandle:{1} ItemGroupHandle:{2} IsEnabled:{3} ",
                itemGroupEnableRequest.Client, itemGroupEnableRequest.HandleChannel.Value, itemGroupEnableRequest.Handle.Value, itemGroupEnableRequest.IsEnabled);
                var itemGroupTcs = new TaskCompletionSource<ItemGroupEnableResponse>();
                var itemGroupTask = itemGroupTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.SetItemGroupEnableAsync(itemGroupEnableRequest).ConfigureAwait(false);
                        itemGroupTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        itemGroupTcs.SetException(e);
                    }
                });
                // The enabled flag in the reply is only traced and not returned.
                var grpcItemGroupEnableResponse = itemGroupTask.Result;
                tracing.WriteIf("LD2", "Response: IsEnabled:{0}", grpcItemGroupEnableResponse.IsEnabled);
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }
        }

        /// <summary>
        /// This cancels the streams, waits for their loops to end (up to 5 s each) and shuts down
        /// the shared client.
        /// </summary>
        public void ShutDown()
        {
            // Unlike Disconnect, this sends no close requests. It only stops the local streams and
            // the client.
            tracing.EnterMethod();
            try
            {
                // If Open never created the sources, this throws NullReferenceException. The catch
                // traces it, and the client shutdown below is skipped.
                source.Cancel();
                source2.Cancel();
                sourceHeartbeatStream.Cancel();
                // The result of Wait is ignored, so after 5 s the shutdown goes on whether or not
                // the loop has ended.
                dataReceivedClosure.Wait(TimeSpan.FromSeconds(5));
                channelReceivedClosure.Wait(TimeSpan.FromSeconds(5));
                // The client is shared, so shutting it down here affects every channel that uses
                // it.
                GrpcClient.Instance.ShutDown();
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }
            tracing.LeaveMethod();
        }

        /// <summary>
        /// Streams a file from the device into memory and returns its bytes. Failures inside the
        /// try become an error result rather than an exception.
        /// </summary>
        public async Task<IResult<byte[]>> ReadFile(string path, IProgress<Percentage> progress, IConnection connection)
        {
            tracing.EnterMethod(progress, connection);
            var fileRequest = new ReadFileRequest();
            // A non-AdsLd2Connection makes connectionObj null and throws at the handle line before
            // the try. Because this is an async method, that exception faults the returned task.
            var connectionObj = connection as AdsLd2Connection;

            fileRequest.Client = Process.GetCurrentProcess().Id;
            fileRequest.FilePath = path;
            fileRequest.HandleChannel = new ChannelHandle() { Value = Handle };
            fileRequest.HandleConnection = new ConnectionHandle { Value = connectionObj.ConnectionHandle };
            // The read timeout passed to the service is 360000 ms, which is 6 minutes.
            fileRequest.TimeoutMs = 360000;

            try
            {
                // The server-streaming call is started here. Its chunks are read until the stream
                // ends.
                var call = GrpcClient.Instance.CommunicationService.ReadFile(fileRequest);
                using (var memoryStream = new MemoryStream())
                {
                    // The chunks are appended in arrival order. The progress argument is never
                    // reported.
                    while (await call.ResponseStream.MoveNext(CancellationToken.None).ConfigureAwait(false))
                    {
                        var bytes = call.ResponseStream.Current.Content.ToByteArray();
                        memoryStream.Write(bytes, 0, bytes.Length);
                    }
                    tracing.LeaveMethod();
                    // The stream ended normally, so every chunk received is in the array.
                    return new Result<byte[]>(memoryStream.ToArray());
                }

            }
            catch (Exception e)
            {
                tracing.Exception(e);
                // On failure the result carries a 1024-byte zeroed buffer together with the
                // message, so callers must check the error rather than the length.
                return new Result<byte[]>(new byte[1024], e.Message);
            }
        }

        /// <summary>
        /// Deletes a file on the device. Both a refusal and a failure give the same error text, so
        /// callers cannot tell them apart.
        /// </summary>
        public IResult DeleteFile(string path, IConnection connection)
        {
            tracing.EnterMethod(path, connection);
            var deleteFileRequest = new DeleteFileRequest();
            var connectionObj = connection as AdsLd2Connection;

            deleteFileRequest.Client = Process.GetCurrentProcess().Id;
            deleteFileRequest.HandleChannel = new ChannelHandle() { Value = Handle };
            // As in the other file methods, a non-AdsLd2Connection throws NullReferenceException
            // here, outside the try.
            deleteFileRequest.HandleConnection = new ConnectionHandle { Value = connectionObj.ConnectionHandle };
            deleteFileRequest.Path = path;
            try
            {
                tracing.WriteIf("LD2", "Sending Grpc Delete file request:=> Client:{0} ChannelHandle:{1} ConnectionHandle:{2} Path:{3} ", deleteFileRequest.Client,
              deleteFileRequest.HandleChannel.Value, deleteFileRequest.HandleConnection.Value, deleteFileRequest.Path);

                var deleteFileTcs = new TaskCompletionSource<DeleteFileResponse>();
                var deleteFileTask = deleteFileTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.DeleteFileAsync(deleteFileRequest).ConfigureAwait(false);
                        deleteFileTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        deleteFileTcs.SetException(e);
                    }
                });
                // Blocks until the delete reply arrives. A failure throws and is caught below.
                var deleteFileResponse = deleteFileTask.Result;
                tracing.WriteIf("LD2", "Response: IsDeleted:{0}", deleteFileResponse.Success);
                if (!deleteFileResponse.Success)
                {
                    // Success false from the service becomes an error result without an exception.
                    return new Result("Error in Deleting file");
                }
            }
            catch (Exception e)
            {
                tracing.Exception(e);
                return new Result("Error in Deleting file");
            }
            tracing.LeaveMethod();
            // Success is a Result with no error.
            return new Result();
        }

        /// <summary>
        /// Asks the service for a file's size. Failures give size 0 together with the exception
        /// message.
        /// </summary>
        public IResult<uint> GetFileSize(string path, IConnection connection)
        {
            tracing.EnterMethod();
            var connectionObj = connection as AdsLd2Connection;
            var getFileSizeRequest = new FileSizeRequest
            {
                Client = Process.GetCurrentProcess().Id,
                HandleChannel = new ChannelHandle { Value = Handle },
                HandleConnection = new ConnectionHandle { Value = connectionObj.ConnectionHandle },
                Path = path
            };
            try
            {
                // The trace text says delete, but this is the file-size request.
                tracing.WriteIf("LD2", "Sending Grpc Delete file request:=> Client:{0} ChannelHandle:{1} ConnectionHandle:{2} Path:{3} ", getFileSizeRequest.Client,
            getFileSizeRequest.HandleChannel.Value, getFileSizeRequest.HandleConnection.Value, getFileSizeRequest.Path);
                var getFileSizeTcs = new TaskCompletionSource<FileSizeResponse>();
                var getFileSizeTask = getFileSizeTcs.Task;
                _ = _taskFactory.StartNew(async () =>
                {
                    try
                    {
                        var response = await GrpcClient.Instance.CommunicationService.GetFileSizeAsync(getFileSizeRequest).ConfigureAwait(false);
                        getFileSizeTcs.SetResult(response);
                    }
                    catch (Exception e)
                    {
                        getFileSizeTcs.SetException(e);
                    }
                });
                // Blocks until the size reply arrives. A failure is caught below.
                var getFileSizeResponse = getFileSizeTask.Result;
                tracing.WriteIf("LD2", "Response: Size: {0}", getFileSizeResponse.Size);
                tracing.LeaveMethod();
                // The size is cast unchecked to uint. A negative or oversized value wraps instead
                // of throwing.
                return new Result<uint>((uint)getFileSizeResponse.Size);
            }
            catch (Exception e)
            {
                tracing.Exception(e);
                // A zero size is ambiguous, so callers must check the error to tell a failure from
                // an empty file.
                return new Result<uint>(0, e.Message);
            }
        }

        /// <summary>
        /// Asks whether a file exists. Callers get the service's flag directly.
        /// </summary>
        public IResult<bool> FileExists(string path, IConnection connection)
        {
            tracing.EnterMethod();
            var fileExistsRequest = new FileExistsRequest();
            var connectionObj = connection as AdsLd2Connection;
            fileExistsRequest.Client = Process.GetCurrentProcess().Id;
            fileExistsRequest.HandleChannel = new ChannelHandle() { Value = Handle };
            fileExistsRequest.HandleConnection = new ConnectionHandle { Value = connectionObj.ConnectionHandle };
            fileExistsRequest.Path = path;
            var fileExistsTcs = new TaskCompletionSource<FileExistsResponse>();
            Task<FileExistsResponse> fileExistsTask = fileExistsTcs.Task;
            _ = _taskFactory.StartNew(async () =>
            {
                try
                {
                    var fileExistsResponse = await GrpcClient.Instance.CommunicationService.GetFileExistsAsync(fileExistsRequest).ConfigureAwait(false);
                    fileExistsTcs.SetResult(fileExistsResponse);
                }
                catch (Exception e)
                {
                    fileExistsTcs.SetException(e);
                }
            });
            // Unlike the other file methods, this one has no catch, so a failure reaches the
            // caller as an AggregateException.
            var grpcFileExistsResponse = fileExistsTask.Result;
            tracing.LeaveMethod(grpcFileExistsResponse);
            // The flag is wrapped without an error, so false only means the service reported that
            // the file is absent.
            return new Result<bool>(grpcFileExistsResponse.Exists);
        }

        /// <summary>
        /// Converts a caller value to the wire Value according to the definition's type. A conversion
        /// failure is traced and thrown, so no write goes out carrying no value.
        /// </summary>
        private Value CreateWriteValue(AdsItemDefinition itemDefinition, object value)
        {
            // Each branch sets one field of the wire Value, which the service reads according to
            // the data type.
            var valueResult = new Value();
            try
            {
                // The switch keys on the definition's declared gRPC type, not on anything returned
                // by the server.
                switch (itemDefinition.ItemDataTypeGrpc)
                {
                    case ItemDataType.Undefined:
                        // Undefined has no field to carry a value, so it throws, and the catch
                        // traces and rethrows.
                        throw new Exception();
                    case ItemDataType.Short:
                        // Small integer types travel in the int field and uint in the long field.
                        // For example, a Uint of 4000000000 does not fit an int, so it needs the
                        // long field.
                        valueResult.NumberIntValue = Convert.ToInt16(value);
                        break;
                    case ItemDataType.Ushort:
                        valueResult.NumberIntValue = Convert.ToUInt16(value);
                        break;
                    case ItemDataType.Uint:
                        valueResult.NumberLongValue = Convert.ToUInt32(value);
                        break;
                    case ItemDataType.Long:
                        valueResult.NumberLongValue = Convert.ToInt64(value);
                        break;
                    case ItemDataType.Ulong:
                        valueResult.NumberUlongValue = Convert.ToUInt64(value);
                        break;
                    case ItemDataType.Float:
                    // Float and Double share the double field. A float input is widened, so its
                    // value is kept exactly.
                    case ItemDataType.Double:
                        valueResult.NumberDoubleValue = Convert.ToDouble(value);
                        break;
                    case ItemDataType.Char:
                        // Char calls ToString on the value, so a null value throws. String uses
                        // Convert.ToString, which turns null into an empty string.
                        valueResult.StringValue = value.ToString();
                        break;
                    case ItemDataType.Bool:
                        valueResult.BoolValue = Convert.ToBoolean(value);
                        break;
                    case ItemDataType.String:
                        valueResult.StringValue = Convert.ToString(value);
                        break;
                    case ItemDataType.DateTime:
                        // Google.Protobuf's ToTimestamp accepts only UTC values, hence the
                        // conversion. A value of unspecified kind is treated as local time before
                        // it is shifted.
                        valueResult.DateTime = Convert.ToDateTime(value).ToUniversalTime().ToTimestamp();
                        break;
                    case ItemDataType.Byte:
                        // Convert.ToByte range-checks its input. For example, 300 throws
                        // OverflowException, which is traced and rethrown.
                        valueResult.NumberIntValue = Convert.ToByte(value);
                        break;
                    case ItemDataType.Sbyte:
                        valueResult.NumberIntValue = Convert.ToSByte(value);
                        break;
                    case ItemDataType.Int:
                        valueResult.NumberIntValue = Convert.ToInt32(value);
                        break;
                    case ItemDataType.ArrayOfByte:
                    case ItemDataType.ArrayOfSbyte:
                    case ItemDataType.ArrayOfShort:
                    case ItemDataType.ArrayOfUshort:
                    case ItemDataType.ArrayOfInt:
                    case ItemDataType.ArrayOfUint:
                    case ItemDataType.ArrayOfLong:
                    case ItemDataType.ArrayOfUlong:
                    case ItemDataType.ArrayOfFloat:
                    case ItemDataType.ArrayOfDouble:
                    case ItemDataType.ArrayOfDecimal:
                    case ItemDataType.ArrayOfBool:
                    case ItemDataType.ArrayOfString:
                    case ItemDataType.ArrayOfDateTime:
                        {
                            byte[] bytes;
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                var binaryFormatter = new BinaryFormatter();
                                // Array values are BinaryFormatter-serialized .NET objects, not
                                // raw element bytes.
                                binaryFormatter.Serialize(memoryStream, value);
                                bytes = memoryStream.ToArray();
                            }
                            // CopyFrom copies the serialized bytes into the message field.
                            valueResult.ByteArrayValue = Google.Protobuf.ByteString.CopyFrom(bytes);
                            break;
                        }
                    default:
                        throw new Exception();
                }
            }
            catch (Exception e)
            {
                tracing.Exception(e);
                // throw without an argument keeps the original exception and its stack trace for
                // the caller.
                throw;
            }
            return valueResult;
        }

        /// <summary>
        /// Same mapping as CreateWriteValue, keyed by the item's server data type. The exceptions
        /// are DateTime, which must already be a Timestamp, and arrays, which must already be
        /// byte[].
        /// </summary>
        private Value GetValueOfItemValue(AdsItem item, object value)
        {
            // Writes to existing items go through this method, while writes to definitions go
            // through CreateWriteValue.
            var itemValue = new Value();
            try
            {
                // The type comes from the item's server pair, which AddItems filled from the
                // service's reply.
                switch (item.ItemValueWithHandlePair.DataType)
                {
                    case ItemDataType.Undefined:
                        throw new Exception();
                    case ItemDataType.Byte:
                        itemValue.NumberIntValue = Convert.ToByte(value);
                        break;
                    case ItemDataType.Sbyte:
                        itemValue.NumberIntValue = Convert.ToSByte(value);
                        break;
                    case ItemDataType.Short:
                        itemValue.NumberIntValue = Convert.ToInt16(value);
                        break;
                    case ItemDataType.Ushort:
                        itemValue.NumberIntValue = Convert.ToUInt16(value);
                        break;
                    case ItemDataType.Int:
                        itemValue.NumberIntValue = Convert.ToInt32(value);
                        break;
                    case ItemDataType.Uint:
                        itemValue.NumberLongValue = Convert.ToUInt32(value);
                        break;
                    case ItemDataType.Long:
                        itemValue.NumberLongValue = Convert.ToInt64(value);
                        break;
                    case ItemDataType.Ulong:
                        itemValue.NumberUlongValue = Convert.ToUInt64(value);
                        break;
                    case ItemDataType.Float:
                    case ItemDataType.Double:
                        itemValue.NumberDoubleValue = Convert.ToDouble(value);
                        break;
                    case ItemDataType.Char:
                        itemValue.StringValue = Convert.ToString(value);
                        break;
                    case ItemDataType.Bool:
                        itemValue.BoolValue = Convert.ToBoolean(value);
                        break;
                    case ItemDataType.String:
                        itemValue.StringValue = Convert.ToString(value);
                        break;
                    case ItemDataType.DateTime:
                        // A DateTime or any other non-Timestamp value throws InvalidCastException
                        // here, which is traced and rethrown.
                        itemValue.DateTime = (Timestamp)value;
                        break;
                    case ItemDataType.ArrayOfByte:
                    case ItemDataType.ArrayOfSbyte:
                    case ItemDataType.ArrayOfShort:
                    case ItemDataType.ArrayOfUshort:
                    case ItemDataType.ArrayOfInt:
                    case ItemDataType.ArrayOfUint:
                    case ItemDataType.ArrayOfLong:
                    case ItemDataType.ArrayOfUlong:
                    case ItemDataType.ArrayOfFloat:
                    case ItemDataType.ArrayOfDouble:
                    case ItemDataType.ArrayOfDecimal:
                    case ItemDataType.ArrayOfBool:
                    case ItemDataType.ArrayOfString:
                    case ItemDataType.ArrayOfDateTime:
                        // The cast requires a byte array. Any other array type throws
                        // InvalidCastException.
                        itemValue.ByteArrayValue = Google.Protobuf.ByteString.CopyFrom((byte[])value);
                        break;
                }
            }
            catch (Exception e)
            {
                tracing.Exception(e);
                throw;
            }
            return itemValue;
        }

        /// <summary>
        /// This is the inverse of CreateWriteValue. A failed conversion returns a bare object
        /// rather than null, and that object is passed on as the value.
        /// </summary>
        private object GetResultFromResponse(Value value, ItemDataType dataType)
        {
            // Starting with a bare object means every failure path returns it instead of null.
            object result = new object();
            try
            {
                switch (dataType)
                {
                    case ItemDataType.Undefined:
                        throw new Exception();
                    case ItemDataType.Short:
                        // Convert.ToInt16 range-checks its input. For example, NumberIntValue
                        // 70000 throws, and the caller gets the bare object.
                        result = Convert.ToInt16(value.NumberIntValue);
                        break;
                    case ItemDataType.Ushort:
                        result = Convert.ToUInt16(value.NumberIntValue);
                        break;
                    case ItemDataType.Uint:
                        // uint travels in the long field on the way out too. A negative long makes
                        // this throw, giving the bare object.
                        result = Convert.ToUInt32(value.NumberLongValue);
                        break;
                    case ItemDataType.Long:
                        result = Convert.ToInt64(value.NumberLongValue);
                        break;
                    case ItemDataType.Ulong:
                        result = Convert.ToUInt64(value.NumberUlongValue);
                        break;
                    case ItemDataType.Float:
                    case ItemDataType.Double:
                        // Float and Double both come back as double, so a Float item is reported
                        // as a double, not a float.
                        result = Convert.ToDouble(value.NumberDoubleValue);
                        break;
                    case ItemDataType.Char:
                        // Convert.ToChar on a string requires exactly one character, otherwise it
                        // throws and a bare object is returned.
                        result = Convert.ToChar(value.StringValue);
                        break;
                    case ItemDataType.Bool:
                        result = Convert.ToBoolean(value.BoolValue);
                        break;
                    case ItemDataType.String:
                        result = Convert.ToString(value.StringValue);
                        break;
                    case ItemDataType.DateTime:
                        // Google.Protobuf's Timestamp.ToDateTime returns a UTC DateTime. Local
                        // times written through CreateWriteValue come back as UTC.
                        result = value.DateTime.ToDateTime();
                        break;
                    case ItemDataType.Byte:
                        result = Convert.ToByte(value.NumberIntValue);
                        break;
                    case ItemDataType.Sbyte:
                        result = Convert.ToSByte(value.NumberIntValue);
                        break;
                    case ItemDataType.Int:
                        result = Convert.ToInt32(value.NumberIntValue);
                        break;
                    case ItemDataType.ArrayOfByte:
                    case ItemDataType.ArrayOfSbyte:
                    case ItemDataType.ArrayOfShort:
                    case ItemDataType.ArrayOfUshort:
                    case ItemDataType.ArrayOfInt:
                    case ItemDataType.ArrayOfUint:
                    case ItemDataType.ArrayOfLong:
                    case ItemDataType.ArrayOfUlong:
                    case ItemDataType.ArrayOfFloat:
                    case ItemDataType.ArrayOfDouble:
                    case ItemDataType.ArrayOfDecimal:
                    case ItemDataType.ArrayOfBool:
                    case ItemDataType.ArrayOfString:
                    case ItemDataType.ArrayOfDateTime:
                        // Arrays come back as the raw bytes from the service, without
                        // deserialization.
                        result = value.ByteArrayValue.ToByteArray();
                        break;
                    default:
                        throw new Exception();
                }
            }
            catch (Exception e)
            {
                // Errors are traced and swallowed, so readers and notifications never see an
                // exception from conversion.
                tracing.Exception(e);
            }
            return result;
        }

        /// <summary>
        /// Stops the service only if the last ping found it running, then shuts the client down in
        /// every case.
        /// </summary>
        internal static void StopLd2Server()
        {
            tracing?.EnterMethod();
            try
            {
                // The flag reflects the most recent PingRequest. Before any ping it is false, so
                // no stop is sent.
                if (isLd2ServerRunning)
                {
                    // Stop is fire-and-forget. The client is shut down right after without
                    // waiting, so the stop request may not be delivered.
                    _ = GrpcClient.Instance.CommunicationService.StopApplicationAsync(new StopApplicationRequest());
                }
                // The shutdown runs even when no stop was requested.
                GrpcClient.Instance.ShutDown();
            }
            catch (RpcException rpcException)
            {
                tracing?.Exception(rpcException);
            }
            catch (Exception e)
            {
                tracing?.Exception(e);
            }
            tracing?.LeaveMethod();
        }

        /// <summary>
        /// Probes the service and records the outcome in isLd2ServerRunning. A reply with handle 0
        /// counts as not running. A null client or service yields a null result, which still counts
        /// as running.
        /// </summary>
        internal static bool PingRequest()
        {
            tracing?.EnterMethod();
            // The flag is reset first, so any exception below leaves it false.
            isLd2ServerRunning = false;

            try
            {
                // This is a blocking call without the task wrapper used elsewhere.
                var pingResult = GrpcClient.Instance?.CommunicationService?.Ping(new PingRequest());
                if (pingResult != null && pingResult.Handle == 0)
                {
                    // A zero handle counts as no server. The exception is caught below, so the
                    // flag stays false.
                    throw new InvalidOperationException("Empty ping result");
                }
                isLd2ServerRunning = true;
            }
            catch (RpcException rpcException)
            {
                // Both RPC and other failures are swallowed. The caller gets only the false flag.
                _ = rpcException.StatusCode;
            }
            catch (Exception)
            {
            }

            tracing?.LeaveMethod();
            // The same value is kept in the static field for StopLd2Server.
            return isLd2ServerRunning;
        }

        private void go(Task t)
        {
            // Raises CloseDataChange for this channel. The Task parameter is not read, which lets
            // the method serve as a ContinueWith callback.
            CloseDataChange?.Invoke(this, new ChannelEventArgs(this));
        }

        /// <summary>
        /// Every blocking wrapper starts its async gRPC call through this factory, which uses the
        /// default pool scheduler with no cancellation and no options. The static initializer runs
        /// before any static method or constructor uses it, even though it is declared last.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }
}
