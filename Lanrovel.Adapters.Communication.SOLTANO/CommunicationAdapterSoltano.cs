/*
 * Implements the adapter on a Soltano service reached over a WCF named pipe, unless a service is
 * given. Service drivers become channels, service connections become connections, and device
 * parameters become item definitions addressed by index and subindex. Every request carries a
 * client handle that is registered lazily, and Close sets channel and connection handles back to
 * 0. Monitored items live in one service monitoring group per channel, created by the first
 * AddItem and polled by a one-shot timer that FetchUpdates re-arms after each round and that
 * raises OnDataChange. Suspend and resume switch all groups; ShutDown closes open channels and
 * unregisters the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Implementations.Communication;
using Soltano.Driver.Contracts;
using Soltano.Service.Contracts;

namespace Lanrovel.Adapters.Communication.SOLTANO
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> over the Soltano communication service:
    /// its drivers are the channels, its connections the connections, the parameters of a device
    /// the item definitions; items are monitored in a monitoring group of the service per channel.
    /// </summary>
    public class CommunicationAdapterSoltano : CommunicationAdapterBase
    {
        /// <summary>The address of the service's named pipe, which its host opens.</summary>
        public const string ServiceAddress = "net.pipe://localhost/SOLTANOService";

        /// <summary>Refresh time of the monitoring groups in ms; their updates are fetched as often.</summary>
        private const int MonitoringRefreshTime = 100;

        /// <summary>A code's parameter index is this value less the code.</summary>
        private const int CodeBase = 0x5FFF;

        /// <summary>The service's data type (VTTypes) of each item data type it has one for (the drivers' data types too).</summary>
        public static readonly IReadOnlyDictionary<ItemDataType, VTTypes> DataTypes = new Dictionary<ItemDataType, VTTypes>
        {
            { ItemDataType.Byte, VTTypes.UINT8 },
            { ItemDataType.SByte, VTTypes.INT8 },
            { ItemDataType.Short, VTTypes.INT16 },
            { ItemDataType.UShort, VTTypes.UINT16 },
            { ItemDataType.Int, VTTypes.INT32 },
            { ItemDataType.UInt, VTTypes.UINT32 },
            { ItemDataType.Long, VTTypes.INT64 },
            { ItemDataType.ULong, VTTypes.UINT64 },
            { ItemDataType.Float, VTTypes.FLOAT32 },
            { ItemDataType.Double, VTTypes.FLOAT64 },
            { ItemDataType.Bool, VTTypes.BOOLEAN },
            { ItemDataType.String, VTTypes.VISIBLE_STRING },
            { ItemDataType.ArrayOfByte, VTTypes.OCTET_STRING },
        };

        /// <summary>
        /// Searches only append drivers not yet known by id and nothing removes them, so a channel
        /// object keeps its state across searches; the list is guarded by its own lock.
        /// </summary>
        private readonly List<SoltanoChannel> channels = new List<SoltanoChannel>();
        /// <summary>
        /// Failed searches and failed polling rounds are logged here instead of being thrown.
        /// </summary>
        private readonly ITracing tracing;
        /// <summary>
        /// Null until first use, and again after a failed search has aborted the pipe client.
        /// </summary>
        private ISoltanoService service;
        /// <summary>
        /// 0 means not registered; the Client property registers on the next use.
        /// </summary>
        private uint client;
        /// <summary>
        /// Remembered so that a group created while data changes are suspended starts inactive.
        /// </summary>
        private bool suspended;

        /// <summary>Initializes a new instance of the <see cref="CommunicationAdapterSoltano"/> class, a client of the service's named pipe.</summary>
        public CommunicationAdapterSoltano()
            : this(null)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="CommunicationAdapterSoltano"/> class.</summary>
        /// <param name="service">The service to talk to; null for the service's named pipe.</param>
        public CommunicationAdapterSoltano(ISoltanoService service)
        {
            tracing = SystemManager.GetTracing(this);
            // A null service is allowed; the Service property then builds the pipe client on first
            // use.
            this.service = service;
        }

        /// <inheritdoc />
        public override event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public override event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <summary>The service, a client of its named pipe made on first use unless one was given.</summary>
        private ISoltanoService Service => service ?? (service = new ChannelFactory<ISoltanoService>(new NetNamedPipeBinding(), ServiceAddress).CreateChannel());

        /// <summary>The adapter's client handle, registered with the service on first use.</summary>
        private uint Client
        {
            get
            {
                // Registration happens only while the handle is 0, so after ShutDown or a failed
                // search the next request registers again.
                if (client == 0)
                {
                    // A lifetime of 0: the service keeps the client until it unregisters.
                    var process = Process.GetCurrentProcess();
                    // The client id is the process name and id, for example "Tool 4120".
                    var result = Service.RegisterClient(new RegisterClientRequest { ClientId = process.ProcessName + " " + process.Id });
                    // A refusal throws with the error code as eight hex digits, such as
                    // 0x0000002A, and leaves client at 0, so the next use tries again.
                    client = result.Success ? result.Handle : throw new InvalidOperationException($"The Soltano service refused the client: 0x{result.Error.ErrorCode:X8}");
                }

                return client;
            }
        }

        /// <inheritdoc />
        public override ReadOnlyCollection<IChannel> SearchAvailableChannels()
        {
            try
            {
                // Reaching Client or Service may throw as well; everything inside the try is
                // treated as the service being unreachable.
                var drivers = Service.GetAvailableDrivers(new GetAvailableDriversRequest { HandleClient = Client });
                lock (channels)
                {
                    // ToList completes the filter, which reads channels, before AddRange changes
                    // that same list; without it the list would be changed while being enumerated.
                    channels.AddRange(drivers.AvailableDrivers.Where(id => channels.All(known => known.Id != id)).Select(id => new SoltanoChannel(this, id)).ToList());
                }
            }
            catch (Exception e)
            {
                // The service cannot be reached: it offers no channel now, and the next search
                // makes a new client of its pipe.
                tracing.Exception(e);
                (service as ICommunicationObject)?.Abort();
                // Only an ICommunicationObject is aborted and dropped, so Service builds a new
                // pipe client next time; any other service object is kept.
                service = service is ICommunicationObject ? null : service;
                // The handle belonged to the old client, so it is cleared and a new registration
                // is made on next use.
                client = 0;
            }

            lock (channels)
            {
                return new ReadOnlyCollection<IChannel>(channels);
            }
        }

        /// <inheritdoc />
        public override IResult<IChannel, bool> Open(IChannel channel)
        {
            var soltanoChannel = Cast(channel);
            if (!soltanoChannel.IsOpen)
            {
                // Only a closed channel is sent to the service; on failure the handle is left
                // unchanged and the service's error is returned.
                var result = Service.OpenChannel(new OpenChannelRequest { HandleClient = Client, IdDriver = soltanoChannel.Id });
                if (result.Failed)
                {
                    return new Result<IChannel, bool>(channel, false, result.Error);
                }

                soltanoChannel.Handle = result.Handle;
                // The event is raised only when a channel was actually opened; an open channel
                // returns true without it.
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
            }

            return new Result<IChannel, bool>(channel, true);
        }

        /// <inheritdoc />
        public override void Close(IChannel channel)
        {
            var soltanoChannel = Cast(channel);
            if (!soltanoChannel.IsOpen)
            {
                return;
            }

            // The service closes the channel's connections with it.
            StopMonitoring(soltanoChannel);
            // Monitoring is stopped before the channel closes, so the poll timer no longer fetches
            // through a group of a closed channel.
            Service.CloseChannel(new CloseChannelRequest { HandleClient = Client, HandleChannel = soltanoChannel.Handle });
            foreach (var connection in soltanoChannel.Connections)
            {
                // Handles are cleared locally to match the service, but the connection objects
                // stay on the channel, unlike Close(IConnection), which removes them.
                connection.Handle = 0;
            }

            soltanoChannel.Handle = 0;
            soltanoChannel.RaiseClosed();
            ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
        }

        /// <inheritdoc />
        public override ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel)
        {
            var soltanoChannel = Cast(channel);
            // The channel's handle and its ScanPath are sent as they are; each connection id the
            // service reports is turned into a connection through the channel's GetConnection.
            var scan = Service.Scan(new ScanRequest { HandleClient = Client, HandleChannel = soltanoChannel.Handle, ConfigData = soltanoChannel.ScanPath });
            return new ReadOnlyCollection<IConnection>(scan.AvailableConnections.Select(soltanoChannel.GetConnection));
        }

        /// <inheritdoc />
        public override IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) =>
            new Result<IChannel, IConnection>(channel, Cast(channel).GetConnection(connectionId));

        /// <inheritdoc />
        public override IResult<IConnection, bool> Open(IConnection connection)
        {
            var soltanoConnection = Cast(connection);
            if (!soltanoConnection.IsOpen)
            {
                // Only a connection that is not open is sent to the service; an open one returns
                // true without a call.
                var result = Service.OpenConnection(new OpenConnectionRequest
                {
                    HandleClient = Client,
                    HandleChannel = ((SoltanoChannel)soltanoConnection.Channel).Handle,
                    IdConnection = soltanoConnection.Id,
                });
                if (result.Failed)
                {
                    // A failure leaves the handle unchanged and returns the service's error.
                    return new Result<IConnection, bool>(connection, false, result.Error);
                }

                soltanoConnection.Handle = result.Handle;
            }

            return new Result<IConnection, bool>(connection, true);
        }

        /// <inheritdoc />
        public override void Close(IConnection connection)
        {
            var soltanoConnection = Cast(connection);
            if (soltanoConnection.IsOpen)
            {
                // Only an open connection is closed at the service, but it is removed from its
                // channel in either case.
                Service.CloseConnection(new CloseConnectionRequest { HandleClient = Client, HandleConnection = soltanoConnection.Handle });
                soltanoConnection.Handle = 0;
            }

            soltanoConnection.Channel.RemoveConnection(connection);
        }

        /// <inheritdoc />
        public override ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel)
        {
            var scan = Service.ScanExtended(new ScanRequest { HandleClient = Client, HandleChannel = Cast(channel).Handle, ConfigData = channel.ScanPath });
            // Each device entry becomes a dictionary of its settings, key to value.
            return new ReadOnlyCollection<IDictionary<string, object>>(
                scan.Entries.Select(device => (IDictionary<string, object>)device.ToDictionary(setting => setting.Key, setting => (object)setting.Value)));
        }

        /// <inheritdoc />
        public override bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest) =>
            Service.ConfigureDevice(new ConfigureDeviceRequest { HandleClient = Client, HandleChannel = Cast(channel).Handle, ConfigData = new Dictionary<string, object>(configureRequest) }).Success;

        /// <inheritdoc />
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength) =>
            CreateItemDefinitionByIndex(connection, CodeBase - code, subCode, itemDataType, byteLength);

        /// <inheritdoc />
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength)
        {
            // Cast throws ArgumentException for a connection of another adapter before the data
            // type is checked.
            var soltanoConnection = Cast(connection);
            // A data type missing from DataTypes fails with no definition; byteLength is never
            // used.
            if (!DataTypes.TryGetValue(itemDataType, out var dataType))
            {
                return new Result<IConnection, IItemDefinition>(connection, null, $"The Soltano service has no data type for {itemDataType}");
            }

            // The casts keep the low bits: subIndex 0x105 becomes 5, and code 0x6000 gives index
            // -1, which becomes 0xFFFF.
            return new Result<IConnection, IItemDefinition>(connection, new SoltanoItemDefinition(soltanoConnection, (ushort)index, (byte)subIndex, itemDataType, (ushort)dataType));
        }

        /// <inheritdoc />
        public override IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition)
        {
            var soltanoChannel = Cast(channel);
            // The channel's lock serialises group creation with StopMonitoring and with the poll
            // timer being re-armed.
            lock (soltanoChannel)
            {
                if (soltanoChannel.MonitoringGroup == 0)
                {
                    // A group failure returns the service's error, and nothing is created on the
                    // channel.
                    var group = Service.CreateMonitoringGroup(new CreateMonitoringGroupRequest { HandleClient = Client, RefreshTime = MonitoringRefreshTime });
                    if (group.Failed)
                    {
                        return new Result<IItemDefinition, IItem>(itemDefinition, null, group.Error);
                    }

                    soltanoChannel.MonitoringGroup = group.Handle;
                    // The received count starts again with each new group, since FetchUpdates
                    // sends it as the number already received.
                    soltanoChannel.Received = 0;
                    SetMonitoringGroupState(soltanoChannel, !suspended);
                    // The period Infinite makes the timer fire once after 100 ms; FetchUpdates
                    // re-arms it after each round.
                    soltanoChannel.Poll = new Timer(state => FetchUpdates(soltanoChannel), null, MonitoringRefreshTime, Timeout.Infinite);
                }

                var definition = Cast(itemDefinition);
                var added = Service.AddMonitoringParameter(new AddMonitoringParameterRequest
                {
                    HandleClient = Client,
                    HandleGroup = soltanoChannel.MonitoringGroup,
                    MonitoringParameter = definition.Parameter,
                });
                if (added.Failed)
                {
                    // A failed add keeps the group, which may then stay empty.
                    return new Result<IItemDefinition, IItem>(itemDefinition, null, added.Error);
                }

                var item = new SoltanoItem(definition, added.Handle);
                // Items are keyed by the service's parameter handle so FetchUpdates can match
                // updates; a repeated handle replaces the old item.
                soltanoChannel.Items[added.Handle] = item;
                return new Result<IItemDefinition, IItem>(itemDefinition, item);
            }
        }

        /// <inheritdoc />
        public override IResult<IItem, bool> RemoveItem(IChannel channel, IItem item)
        {
            var soltanoChannel = Cast(channel);
            var soltanoItem = Cast(item);
            var result = Service.RemoveMonitoringParameter(new RemoveMonitoringParameterRequest
            {
                HandleClient = Client,
                HandleGroup = soltanoChannel.MonitoringGroup,
                HandleMonitoringParameter = soltanoItem.Handle,
            });
            // The item is dropped locally even when the service call failed, and the group stays
            // even when it becomes empty.
            soltanoChannel.Items.TryRemove(soltanoItem.Handle, out _);
            return new Result<IItem, bool>(item, result.Success, result.Success ? null : result.Error);
        }

        /// <inheritdoc />
        public override IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition)
        {
            var result = Service.ReadParameter(new ReadParameterRequest { HandleClient = Client, Parameter = Cast(itemDefinition).Parameter });
            // The value is passed along even on failure, and the error is set only then.
            return new Result<IItemDefinition, object>(itemDefinition, result.Value, result.Success ? null : result.Error);
        }

        /// <inheritdoc />
        public override IResult<IItem, object> Read(IChannel channel, IItem item)
        {
            // An item is read through its definition, and the result is rekeyed to the item with
            // the same value and error.
            var result = Read(channel, Cast(item).ItemDefinition);
            return new Result<IItem, object>(item, result.ResultObject, result.ErrorObject);
        }

        /// <inheritdoc />
        public override IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value)
        {
            // The value is sent unconverted, and the service's verdict becomes the result.
            var result = Service.WriteParameter(new WriteParameterRequest { HandleClient = Client, Parameter = Cast(itemDefinition).Parameter, Value = value });
            return new Result<IItemDefinition, bool>(itemDefinition, result.Success, result.Success ? null : result.Error);
        }

        /// <inheritdoc />
        public override IResult<IItem, bool> Write(IChannel channel, IItem item, object value)
        {
            // An item is written through its definition; the result is rekeyed to the item.
            var result = Write(channel, Cast(item).ItemDefinition, value);
            return new Result<IItem, bool>(item, result.ResultObject, result.ErrorObject);
        }

        /// <inheritdoc />
        public override void SuspendDataChange() => SetDataChange(false);

        /// <inheritdoc />
        public override void ResumeDataChange() => SetDataChange(true);

        /// <inheritdoc />
        public override void ShutDown()
        {
            lock (channels)
            {
                // Only open channels are closed, each one stopping its monitoring first.
                channels.Where(channel => channel.IsOpen).ToList().ForEach(Close);
            }

            // The client is unregistered only when one was registered, and is cleared so a later
            // use registers again.
            if (client != 0)
            {
                Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
                client = 0;
            }
        }

        /// <summary>Null: the service has no file services.</summary>
        public override IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection) => null;

        private static SoltanoChannel Cast(IChannel channel) =>
            channel as SoltanoChannel ?? throw new ArgumentException("Invalid channel type!", nameof(channel));

        private static SoltanoConnection Cast(IConnection connection) =>
            connection as SoltanoConnection ?? throw new ArgumentException("Invalid connection type!", nameof(connection));

        private static SoltanoItemDefinition Cast(IItemDefinition itemDefinition) =>
            itemDefinition as SoltanoItemDefinition ?? throw new ArgumentException("Invalid item definition type!", nameof(itemDefinition));

        private static SoltanoItem Cast(IItem item) =>
            item as SoltanoItem ?? throw new ArgumentException("Invalid item type!", nameof(item));

        private void SetDataChange(bool active)
        {
            // The flag is set first, so groups created from now on start in the new state.
            suspended = !active;
            lock (channels)
            {
                // Only channels that have a group are switched.
                channels.Where(channel => channel.MonitoringGroup != 0).ToList().ForEach(channel => SetMonitoringGroupState(channel, active));
            }
        }

        private void SetMonitoringGroupState(SoltanoChannel channel, bool active) =>
            Service.SetMonitoringGroupState(new SetMonitoringGroupStateRequest { HandleClient = Client, HandleGroup = channel.MonitoringGroup, IsActive = active });

        /// <summary>
        /// Fetches the updates of the channel's monitoring group, those held back for the size of a
        /// reply too, and reports the values of the channel's items; then waits for the next round.
        /// </summary>
        private void FetchUpdates(SoltanoChannel channel)
        {
            try
            {
                // The request for held-back updates is built once and reused, with only its count
                // updated on each call.
                var request = new GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt { HandleClient = Client, HandleGroup = channel.MonitoringGroup };
                // The first call returns the current updates; DataOverrun says more are held back
                // than fitted into the reply.
                var reply = Service.GetMonitoringUpdatesWithOverrun(new GetMonitoringUpdatesRequest { HandleClient = Client, HandleGroup = channel.MonitoringGroup });
                var updates = new List<MonitoringParameterResult>(reply.MonitoringResults);
                // Received counts all results since the group was created, not just this round: 40
                // now after 25 earlier sends PreRxItemsCnt 65 on the next overrun call.
                channel.Received += (uint)reply.MonitoringResults.Count;
                while (reply.DataOverrun)
                {
                    request.PreRxItemsCnt = channel.Received;
                    reply = Service.GetMonitoringUpdatesOverrunDataWithOverrun(request);
                    updates.AddRange(reply.MonitoringResults);
                    channel.Received += (uint)reply.MonitoringResults.Count;
                }

                var results = new List<IResult<IItem, object>>();
                foreach (var update in updates)
                {
                    // Updates for handles no longer in Items, such as removed items, are dropped.
                    if (channel.Items.TryGetValue(update.Handle, out var item))
                    {
                        results.Add(new Result<IItem, object>(item, update.Value, update.Success ? null : update.Error));
                    }
                }

                // OnDataChange is raised only when at least one update matched an item.
                if (results.Count > 0)
                {
                    OnDataChange?.Invoke(this, new OnDataChangeEventArgs(channel, new ReadOnlyCollection<IResult<IItem, object>>(results)));
                }
            }
            catch (Exception e)
            {
                // A failed round is only logged, and the finally block still schedules the next
                // one.
                tracing.Exception(e);
            }
            finally
            {
                lock (channel)
                {
                    // The timer is re-armed under the channel's lock; after StopMonitoring, Poll
                    // is null and polling ends.
                    channel.Poll?.Change(MonitoringRefreshTime, Timeout.Infinite);
                }
            }
        }

        private void StopMonitoring(SoltanoChannel channel)
        {
            lock (channel)
            {
                // Disposing the timer under the same lock keeps FetchUpdates from re-arming it.
                channel.Poll?.Dispose();
                channel.Poll = null;
                if (channel.MonitoringGroup != 0)
                {
                    // The group is closed at the service only if one exists; resetting it to 0
                    // lets the next AddItem create a new group.
                    Service.CloseMonitoringGroup(new CloseMonitoringGroupRequest { HandleClient = Client, HandleGroup = channel.MonitoringGroup });
                    channel.MonitoringGroup = 0;
                }

                // Items are cleared so that later updates find no item and are dropped.
                channel.Items.Clear();
            }
        }
    }
}
