/*
 * Adapts the program's general communication interface to LD2 channels and connections. Each call
 * checks its argument types and is passed on to AdsLd2Channel, with tracing on entry and exit. It
 * also runs an external server process. SearchAvailableChannels finds the server executable
 * through a registry value, adds at most one fixed channel and starts the server on a background
 * task. Open waits for that start and tries once more before opening the channel. The channel
 * list, the server path and a running flag are shared by StartLd2Server, StopLd2Server, Close and
 * ShutDown, and channel events are raised again as this adapter's own events on background tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> that supports LD2 communication.
    /// </summary>
    public class CommunicationAdapterLd2 : ICommunicationAdapter
    {
        /// <summary>
        /// Registry key under the local machine hive that SearchAvailableChannels reads to find the
        /// server executable.
        /// </summary>
        private const string Ld2RegisteryNode = @"SOFTWARE\Lanrovel\Ld2";
        /// <summary>
        /// Name of the value under that key that holds the full path of the server executable.
        /// </summary>
        private const string ExePath = "ExePath";
        /// <summary>
        /// Last background server start begun by SearchAvailableChannels. Open and StopLd2Server
        /// wait on it so they see its outcome instead of racing it. A later search replaces it, so
        /// only the latest start is ever waited on.
        /// </summary>
        private Task ld2StartingTask;
        /// <summary>
        /// Cached server state. StartLd2Server sets it from a process check plus a ping;
        /// StopLd2Server and ShutDown clear it. Nothing else refreshes it, so it can lag behind the
        /// real process between those calls.
        /// </summary>
        private bool isLd2Running;

        /// <summary>
        /// Created once in the constructor and shared by every LD2 connection that asks for it.
        /// </summary>
        private IDeviceFileServicesAdapter DeviceFileServicesAdapter { get; }
        /// <summary>
        /// Filled only by SearchAvailableChannels while empty. It is emptied by Close once no
        /// listed channel is open, and by ShutDown, so the next search reads the registry again and
        /// builds a new channel object.
        /// </summary>
        private readonly List<AdsLd2Channel> channels = new List<AdsLd2Channel>();
        /// <summary>
        /// This is the location that the server is started from: the registry path that offered the
        /// channel, or the fixed install location before any search found one.
        /// </summary>
        private string ld2Path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "LCommunication",
            "Ld2",
            "Ld2.Server.exe");

        /// <summary>
        /// The tracing object.
        /// </summary>
        [NotNull]
        private readonly ITracing tracing;

        /// <summary>
        /// Long-running tasks with no cancellation token. They are used for the background server
        /// start and for raising events off the channel's thread, and once started they cannot be
        /// cancelled.
        /// </summary>
        private readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        private const int CodeToIndexBase = 24575;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicationAdapterLd2"/> class.
        /// </summary>
        public CommunicationAdapterLd2()
        {
            // Tracing must be set before any method runs, since every public method calls
            // EnterMethod first.
            tracing = SystemManager.GetTracing(this);
            DeviceFileServicesAdapter = new AdsLd2FileAdapter();
        }

        /// <inheritdoc />
        public IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection)
        {
            // A null connection also fails the type test below, so null yields null rather than an
            // exception.
            tracing.EnterMethod(connection);
            if (!(connection is AdsLd2Connection))
            {
                return null;
            }

            // The same adapter instance is returned for every LD2 connection.
            return DeviceFileServicesAdapter;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IChannel> SearchAvailableChannels()
        {
            tracing.EnterMethod();

            // The registry is read only when no channel is listed, so repeated searches return the
            // existing channel objects with their open state intact.
            if (channels.Count == 0)
            {
                object ld2Path_value = RegistryReader.GetValueFromLocalMachine(Ld2RegisteryNode, ExePath, true);

                // When the value is absent, the null-conditional gives null and File.Exists
                // returns false for null, so the list stays empty and ld2Path keeps its default
                // location.
                if (File.Exists(ld2Path_value?.ToString()))
                {
                    // The path is saved before the channel is added so that a later server start
                    // uses the registry location.
                    ld2Path = ld2Path_value.ToString();
                    // The adapter passes itself as the channel's owner. The identifier, display
                    // name and number are fixed, so at most one channel is ever listed.
                    channels.Add(new AdsLd2Channel(this, "{EEC24E0F-4726-4215-8869-1C686AD3DEAE}", "EASY ADS EtherCAT", 3));
                }
            }

            // The start is attempted even when no channel was found; it then uses the default
            // ld2Path.
            if (!isLd2Running)
            {
                // Runs in the background so the search returns at once. The task is not awaited
                // here; Open and StopLd2Server wait on it later. Two quick searches can each start
                // a task, and the lock in StartLd2Server makes the second one find the server
                // already running.
                ld2StartingTask = _taskFactory.StartNew(StartLd2Server);
            }

            var readOnlyChannels = new ReadOnlyCollection<IChannel>(channels);
            readOnlyChannels.Aggregate("", (current, item) => current + item.Name + "  |  ");

            tracing.LeaveMethod(channels);

            // May be empty when the registry gave no usable path; callers then have no channel to
            // open.
            return readOnlyChannels;
        }

        /// <inheritdoc />
        public IResult<IChannel, bool> Open(IChannel channel)
        {
            tracing.EnterMethod(channel);

            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (!(channel is AdsLd2Channel adsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // Waits for the background start so that the flag checked next reflects its result.
            if (ld2StartingTask != null && !ld2StartingTask.IsCompleted)
            {
                ld2StartingTask.Wait();
            }

            // Covers a failed background start, or no search before Open. It runs synchronously
            // and can block for about three seconds while pinging.
            if (!isLd2Running)
            {
                StartLd2Server();
            }

            if (!isLd2Running)
            {
                // Reports failure without calling the channel's Open, because the channel needs
                // the running server.
                return new Result<IChannel, bool>(adsLd2Channel, false, true);
            }

            // The result carries whatever the channel's Open returned.
            var openResult = adsLd2Channel.Open();
            var result = new Result<IChannel, bool>(adsLd2Channel, openResult);
            if (openResult)
            {
                // Event handlers are attached only after a successful open. The channel's
                // CloseDataChange and CloseChannelStateChange events later detach them through the
                // two Close handlers subscribed here.
                adsLd2Channel.OnDataChange += FireOnDataChange;
                adsLd2Channel.ChannelStateChanged += FireChannelStateChange;
                adsLd2Channel.CloseDataChange += CloseDataChange;
                adsLd2Channel.CloseChannelStateChange += CloseChannelStateChanged;
            }

            tracing.LeaveMethod(result);


            return result;
        }

        /// <inheritdoc />
        public void Close(IChannel channel)
        {
            tracing.EnterMethod(channel);

            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (!(channel is AdsLd2Channel adsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // A channel that is already closed skips the disconnect but still reaches
            // StopLd2Server below.
            if (channel.IsOpen)
            {
                // The query is deferred, so it is evaluated in the foreach after Disconnect. It
                // matches channels by name, so every listed channel sharing the name is updated.
                IEnumerable<AdsLd2Channel> currentChannels = from tempChannel in channels
                                                             where tempChannel.Name.Equals(channel.Name)
                                                             select tempChannel;

                // Disconnect is called only on the passed instance, even if several listed
                // channels share its name.
                var closeResult = adsLd2Channel.Disconnect();

                foreach (AdsLd2Channel tempChannel in currentChannels)
                {
                    // Disconnect's return value is copied into IsOpen of each channel found by
                    // name.
                    tempChannel.IsOpen = closeResult;
                }

                // Once no listed channel is open, the list is cleared so the next
                // SearchAvailableChannels reads the registry and creates the channel again.
                if (channels.Where(tempChannel => tempChannel.IsOpen).Count() == 0)
                {
                    channels.Clear();
                }
            }

            // Runs on every call, whether or not the channel was open or other channels remain
            // listed.
            StopLd2Server();

            tracing.LeaveMethod();
        }

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel)
        {
            tracing.EnterMethod(channel);

            if (channel == null)
            {
                throw new ArgumentException(nameof(channel));
            }

            var adsLd2Channel = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // Connections are looked up under the channel's own ScanPath.
            var connections = adsLd2Channel.GetAvailableConnections(adsLd2Channel.ScanPath);

            // With nothing to talk to, the server is stopped. A later Open on the channel starts
            // it again, because StopLd2Server clears the running flag.
            if (connections.Count == 0)
            {
                StopLd2Server();
            }

            StringBuilder sb = new StringBuilder(string.Empty);
            foreach (var conn in connections)
            {
                var ld2con = conn as AdsLd2Connection;
                sb.Append(" - " + ld2con?.AccessPath + " -  ");
            }

            tracing.LeaveMethod(connections);

            // The collection comes straight from the channel.
            return connections;
        }

        /// <inheritdoc />
        public IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId)
        {
            tracing.EnterMethod(channel, connectionId);

            if (channel == null)
            {
                throw new ArgumentException(nameof(channel));
            }

            if (!(channel is AdsLd2Channel adsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // Building and registering the connection is left to the channel. Exceptions from it
            // pass through to the caller.
            var connection = adsLd2Channel.CreateConnection(connectionId);

            var result = new Result<IChannel, IConnection>(channel, connection);


            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public IResult<IConnection, bool> Open(IConnection connection)
        {
            tracing.EnterMethod(connection);

            if (connection == null)
            {
                throw new ArgumentException(nameof(connection));
            }

            // The type check is made on the connection's Channel and not on the connection, so a
            // connection with a null Channel is also rejected here.
            if (!(connection.Channel is AdsLd2Channel adsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", "channel");
            }

            // The channel opens the connection and builds the result, including its error state.
            var result = adsLd2Channel.OpenConnection(connection);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public void Close(IConnection connection)
        {
            tracing.EnterMethod(connection);

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            var adsLd2Connection = connection as AdsLd2Connection;

            if (connection as AdsLd2Connection == null)
            {
                throw new ArgumentException("Invalid connection type!", nameof(connection));
            }

            (adsLd2Connection.Channel as AdsLd2Channel)?.RemoveConnection(connection);

            // The connection is removed from its channel before it is closed. If its Channel is
            // not an AdsLd2Channel, the removal is skipped but the connection is still closed.
            adsLd2Connection.Close();

            tracing.LeaveMethod();
        }

        /// <inheritdoc />
        public IResult<IEnumerable<IResult<IChannel, IConnection>>, bool> CreateMultiConnections(IChannel channel, IEnumerable<string> connectionIds)
        {
            // Every id is attempted, and a failure on one does not stop the rest.
            tracing.EnterMethod(channel, connectionIds);
            bool result = true;
            List<IResult<IChannel, IConnection>> consResult = new List<IResult<IChannel, IConnection>>();
            foreach (var conId in connectionIds)
            {
                IResult<IChannel, IConnection> tmp;
                try
                {
                    tmp = CreateConnection(channel, conId);
                }
                catch (Exception e)
                {
                    // A failed id still gets a connection object, so that each id has a matching
                    // entry with the error's HResult.
                    var con = new AdsLd2Connection((AdsLd2Channel)channel, conId);
                    tmp = new Result<IChannel, IConnection>(channel, con, e.HResult);
                }

                consResult.Add(tmp);
                // One failed entry makes the overall flag false, and that marks the combined
                // result as an error. An empty id list gives true.
                if (tmp.HasError)
                {
                    result = false;
                }
            }

            // Entries keep the order of connectionIds.
            var callResult = new Result<IEnumerable<IResult<IChannel, IConnection>>, bool>(consResult, result, !result);

            tracing.LeaveMethod(callResult, result);

            return callResult;
        }

        /// <inheritdoc />
        public IResult<IEnumerable<IResult<IConnection, bool>>, bool> OpenMultiConnections(IEnumerable<IConnection> connections)
        {
            tracing.EnterMethod();
            bool result = true;
            List<IResult<IConnection, bool>> consResult = new List<IResult<IConnection, bool>>();
            // Each connection is opened through Open(IConnection). An exception becomes a failed
            // entry carrying its HResult instead of aborting the loop.
            foreach (var conn in connections)
            {
                IResult<IConnection, bool> tmp;
                try
                {
                    tmp = Open(conn);
                }
                catch (Exception e)
                {
                    tmp = new Result<IConnection, bool>(conn, false, e.HResult);
                }

                consResult.Add(tmp);
                if (tmp.HasError)
                {
                    result = false;
                }
            }

            // The overall flag is false if any entry has an error, and true for an empty input.
            var opresult = new Result<IEnumerable<IResult<IConnection, bool>>, bool>(consResult, result, !result);

            tracing.LeaveMethod();

            return opresult;
        }

        /// <inheritdoc />
        public IResult<IEnumerable<IConnection>, bool> CloseMultiConnections(IEnumerable<IConnection> connections)
        {
            tracing.EnterMethod(connections);

            foreach (IConnection conn in connections)
            {
                try
                {
                    // Failures are traced and skipped, so the remaining connections are still
                    // closed.
                    this.Close(conn);
                }
                catch (Exception ex)
                {
                    tracing.Exception(ex);
                }
            }

            // Always reports success with the input collection, even when some closes threw.
            Result<IEnumerable<IConnection>, bool> result = new Result<IEnumerable<IConnection>, bool>(connections, true, null);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel)
        {
            tracing.EnterMethod(channel);

            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (!(channel is AdsLd2Channel adsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // The scan itself is done by the channel; this method only checks the argument.
            var result = adsLd2Channel.Scan();

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest)
        {
            this.tracing.EnterMethod(channel, configureRequest);

            return false;
        }

        /// <inheritdoc />
        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength)
        {
            tracing.EnterMethod(connection, code, subCode, itemDataType);

            // A null connection fails this type test and gives an ArgumentException rather than
            // ArgumentNullException.
            if (!(connection is AdsLd2Connection adsLd2Connection))
            {
                throw new ArgumentException("Invalid connection type!", nameof(connection));
            }
            // The code is turned into an index by subtracting it from CodeToIndexBase. For example, code
            // 10 gives index 24565 and code 0 gives 24575. The subCode is passed through unchanged
            // as the sub index.
            int adsIndex = CodeToIndexBase - code;
            int adsSubIndex = subCode;

            // Built before the try so that the catch can return it when registering with the
            // channel fails.
            var itemDefinition = new AdsItemDefinition(adsLd2Connection, adsLd2Connection.AccessPath,
                adsIndex, adsSubIndex, itemDataType, false, byteLength);

            try
            {
                // Casting a non-LD2 Channel throws InvalidCastException here, and the catch below
                // handles it the same as a closed channel.
                if (!((AdsLd2Channel)adsLd2Connection.Channel).IsOpen)
                {
                    throw new Exception("Channel is closed");
                }

                // The channel returns the definition that it registered, which goes into the
                // result.
                var def = ((AdsLd2Channel)adsLd2Connection.Channel)?.CreateItemDefinition(itemDefinition);

                var result = new Result<IConnection, IItemDefinition>(connection, def);

                tracing.LeaveMethod(result);

                return result;
            }
            catch (Exception ex)
            {
                tracing.Exception(ex);

                // The exception is only traced. The result holds the locally built definition,
                // which the channel never registered, and no error is attached.
                return new Result<IConnection, IItemDefinition>(connection, itemDefinition);
            }
        }

        /// <inheritdoc />
        public IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength)
        {
            tracing.EnterMethod(connection, index, subIndex, itemDataType);

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // Zero is allowed for both. Only negative values are rejected, and that happens before
            // the type check.
            if (index < 0 || subIndex < 0)
            {
                throw new Exception($"Index or SubIndex Cannot be negative: {index}:{subIndex}");
            }
            if (!(connection is AdsLd2Connection adsLd2Connection))
            {
                throw new ArgumentException("Invalid connection type!", nameof(connection));
            }

            // The index and sub index are used unchanged, unlike CreateItemDefinitionByCode, which
            // computes the index from a code.
            var itemDefinition = new AdsItemDefinition(adsLd2Connection, adsLd2Connection.AccessPath,
                index, subIndex, itemDataType, false, byteLength);
            try
            {
                // As in the by-code variant, a closed channel or a non-LD2 Channel lands in the
                // catch.
                if (!((AdsLd2Channel)adsLd2Connection.Channel).IsOpen)
                {
                    throw new Exception("Channel is closed");
                }

                var def = ((AdsLd2Channel)adsLd2Connection.Channel)?.CreateItemDefinition(itemDefinition);

                var result = new Result<IConnection, IItemDefinition>(connection, def);

                tracing.LeaveMethod(result);

                return result;
            }
            catch (Exception ex)
            {
                tracing.Exception(ex);

                // On failure, the unregistered local definition comes back and the exception is
                // only traced.
                return new Result<IConnection, IItemDefinition>(connection, itemDefinition);
            }
        }

        /// <inheritdoc />
        public IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition)
        {
            tracing.EnterMethod(channel, itemDefinition);

            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemDefinition == null)
            {
                throw new ArgumentNullException(nameof(itemDefinition));
            }

            var adsLd2Channel = channel as AdsLd2Channel;
            if (adsLd2Channel == null)
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // A single definition is wrapped in a list so the batch AddItems on the channel can be
            // reused.
            var itemDefinitions = new List<IItemDefinition> { itemDefinition };

            IResult<IItemDefinition, IItem> result;
            try
            {
                var results = adsLd2Channel.AddItems(itemDefinitions);
                // Any count other than exactly one gives a result with a null item and no
                // exception attached.
                if (results.Count == 1)
                {
                    result = results[0];
                }
                else
                {
                    result = new Result<IItemDefinition, IItem>(itemDefinition, null);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the channel become part of the result instead of propagating.
                result = new Result<IItemDefinition, IItem>(itemDefinition, null, ex);
            }

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, IItem>> AddItems(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions)
        {
            tracing.EnterMethod(channel, itemDefinitions);

            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemDefinitions == null)
            {
                throw new ArgumentNullException("itemDefinition");
            }

            // The open check comes before the type check, so a closed channel of another type gets
            // "Channel is closed".
            if (!channel.IsOpen)
            {
                throw new Exception("Channel is closed");
            }

            if (!(channel is AdsLd2Channel adsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // Materialized once, so a lazy enumerable is enumerated only once before it reaches
            // the channel.
            var itemDefinitionsList = itemDefinitions.ToList();

            var result = adsLd2Channel.AddItems(itemDefinitionsList);

            tracing.LeaveMethod(result);

            // The channel's results are returned in a read-only wrapper.
            return new ReadOnlyCollection<IResult<IItemDefinition, IItem>>(result);
        }

        /// <inheritdoc />
        public IResult<IItem, bool> RemoveItem(IChannel channel, IItem item)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // Tracing starts after the null checks, so calls rejected for null arguments are not
            // traced.
            tracing.EnterMethod(channel, item);

            var adsLd2Channel = channel as AdsLd2Channel;
            if (adsLd2Channel == null)
            {
                throw new ArgumentException("Invalid channel type!", nameof(channel));
            }

            // A one-item list lets the batch removal on the channel be reused.
            var items = new List<IItem> { item };

            IResult<IItem, bool> result;
            try
            {
                var results = adsLd2Channel.RemoveItems(items);

                // Any count other than one gives a false result with no exception attached.
                if (results.Count == 1)
                {
                    result = results[0];
                }
                else
                {
                    result = new Result<IItem, bool>(item, false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become part of the result rather than propagating.
                result = new Result<IItem, bool>(item, false, ex);
            }

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, bool>> RemoveItems(IChannel channel, IEnumerable<IItem> items)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            tracing.EnterMethod(channel, items);

            var channelInstance = channel as AdsLd2Channel;
            if (channelInstance == null)
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            var itemsList = new List<IItem>();
            // Copied into a concrete list before it is handed to the channel.
            itemsList.AddRange(items);

            var result = channelInstance.RemoveItems(itemsList);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemDefinition == null)
            {
                throw new ArgumentNullException(nameof(itemDefinition));
            }

            tracing.EnterMethod(channel, itemDefinition);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // Unlike AddItems, there is no open check here; the channel decides what a read on a
            // closed channel returns.
            var result = channelInstance.ReadItemDefinition(itemDefinition);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, object>> Read(IChannel channel, IEnumerable<IItemDefinition> itemDefinitions)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemDefinitions == null)
            {
                throw new ArgumentNullException(nameof(itemDefinitions));
            }

            tracing.EnterMethod(channel, itemDefinitions);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // The definitions are enumerated once into a list before the batch read.
            var itemDefinitionsList = itemDefinitions.ToList();
            var result = channelInstance.ReadItemDefinitions(itemDefinitionsList);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public IResult<IItem, object> Read(IChannel channel, IItem item)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            tracing.EnterMethod(channel, item);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // The item, which already exists, is read through the channel; errors come back in the
            // result from the channel.
            var result = channelInstance.ReadItem(item);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, object>> Read(IChannel channel, IEnumerable<IItem> items)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (items == null)
            {
                throw new ArgumentNullException("item");
            }

            tracing.EnterMethod(channel, items);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // The items are enumerated once into a list before the batch read.
            var itemsList = items.ToList();
            var result = channelInstance.ReadItems(itemsList);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemDefinition == null)
            {
                throw new ArgumentNullException("item");
            }

            tracing.EnterMethod(channel, itemDefinition);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // The value is passed through as given; any conversion to the item's data type is left
            // to the channel.
            var result = channelInstance.WriteItemDefinition(itemDefinition, value);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItemDefinition, bool>> Write(IChannel channel, IDictionary<IItemDefinition, object> itemValues)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemValues == null)
            {
                throw new ArgumentNullException(nameof(itemValues));
            }

            tracing.EnterMethod(channel, itemValues);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // The dictionary is passed on as it is, so the order of writes follows the channel's
            // handling of it.
            var result = channelInstance.WriteItemDefinitions(itemValues);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public IResult<IItem, bool> Write(IChannel channel, IItem item, object value)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            tracing.EnterMethod(channel, item);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // The write is delegated to the channel, which builds the result.
            var result = channelInstance.WriteItem(item, value);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public ReadOnlyCollection<IResult<IItem, bool>> Write(IChannel channel, IDictionary<IItem, object> itemValues)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (itemValues == null)
            {
                throw new ArgumentNullException(nameof(itemValues));
            }

            tracing.EnterMethod(channel, itemValues);

            var channelInstance = channel as AdsLd2Channel;
            if (!(channel is AdsLd2Channel))
            {
                throw new ArgumentException("Invalid channel type!", nameof(channelInstance));
            }

            // Batch write of existing items with their values, delegated to the channel.
            var result = channelInstance.WriteItems(itemValues);

            tracing.LeaveMethod(result);

            return result;
        }

        /// <inheritdoc />
        public event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <inheritdoc />
        public void SuspendDataChange()
        {
            tracing.EnterMethod();

            if (channels != null)
            {
                // A snapshot of the channels that are open now; closed channels are not touched.
                var openChanelList = channels.Where(channel => channel.IsOpen).ToList();

                // Each open channel stops sending updates until ResumeDataChange.
                openChanelList.ForEach(channel => { channel.SuspendUpdates(); });
            }

            tracing.LeaveMethod();
        }

        /// <inheritdoc />
        public void ResumeDataChange()
        {
            tracing.EnterMethod();

            if (channels != null)
            {
                var openChanelList = channels.Where(channel => channel.IsOpen).ToList();

                // Only channels that are open at this moment are resumed. A channel opened after
                // SuspendDataChange was never suspended.
                openChanelList.ForEach(channel => { channel.ResumeUpdates(); });
            }

            tracing.LeaveMethod();
        }

        /// <inheritdoc />
        public void ShutDown()
        {
            tracing.EnterMethod();

            if (channels != null)
            {
                // Works on a copy, because Close can clear channels during the loop, and
                // enumerating channels directly would then fail.
                var openChanelList = new List<IChannel>(channels).Where(channel => channel.IsOpen).ToList();

                openChanelList
                    .ForEach(
                        channel =>
                        {
                            // Close also calls StopLd2Server on each pass, so the server stop is
                            // repeated once per open channel.
                            this.Close(channel);
                            (channel as AdsLd2Channel)?.ShutDown();
                        });

                // Stops the server once more, even when no channel was open.
                AdsLd2Channel.StopLd2Server();
                isLd2Running = false;

                // After this, a new search rebuilds the channel list from the registry.
                channels.Clear();
            }

            tracing.LeaveMethod();
        }

        /// <summary>
        /// Sends the data changed event if the detected condition is met.
        /// </summary>
        /// <param name="sender">The calling method.</param>
        /// <param name="e">The action detection occured.</param>
        private void FireOnDataChange(object sender, OnDataChangeEventArgs e)
        {
            tracing.EnterMethod();

            if (e != null)
            {
                // Raised on a new long-running task, so the channel's thread does not wait for
                // subscribers. Events can therefore reach handlers out of order, and a handler's
                // exception stays inside its task.
                _taskFactory.StartNew(async () =>
                {

                    // The subscriber list is read when the task runs, not when the channel raised
                    // the event.
                    OnDataChange?.Invoke(sender, e);
                });
            }

            tracing.LeaveMethod();
        }

        /// <summary>
        /// Fires the channel state change event if it was handled.
        /// </summary>
        /// <param name="sender">The calling method.</param>
        /// <param name="e">The event arguments containing the channel change.</param>
        private void FireChannelStateChange(object sender, ChannelEventArgs e)
        {
            tracing.EnterMethod();

            // Events without a channel are dropped and not forwarded.
            if (e != null && e.Channel != null)
            {
                _taskFactory.StartNew(async () =>
                {
                    ChannelStateChanged?.Invoke(sender, e);
                });
            }

            tracing.LeaveMethod();
        }

        /// <summary>
        /// Handles a channel's CloseDataChange by detaching both handlers that Open attached for
        /// data changes, including itself.
        /// </summary>
        private void CloseDataChange(object o, ChannelEventArgs e)
        {
            tracing.EnterMethod();

            if (e != null && e.Channel != null)
            {
                (o as AdsLd2Channel).OnDataChange -= FireOnDataChange;
                (o as AdsLd2Channel).CloseDataChange -= CloseDataChange;
            }

            tracing.LeaveMethod();
        }

        /// <summary>
        /// Mirror of CloseDataChange for state events. It detaches the forwarding handler and
        /// itself.
        /// </summary>
        private void CloseChannelStateChanged(object o, ChannelEventArgs e)
        {
            tracing.EnterMethod();

            if (e != null && e.Channel != null)
            {
                (o as AdsLd2Channel).ChannelStateChanged -= FireChannelStateChange;
                (o as AdsLd2Channel).CloseChannelStateChange -= CloseChannelStateChanged;
            }

            tracing.LeaveMethod();
        }

        /// <summary>
        /// Detaches only the data forwarding handler, for code that holds the channel directly; the
        /// close handler stays attached.
        /// </summary>
        internal void CloseDataChangeEvent(AdsLd2Channel channel)
        {
            channel.OnDataChange -= FireOnDataChange;
        }

        /// <summary>
        /// Detaches only the state forwarding handler; the close handler stays attached.
        /// </summary>
        internal void CloseChannelStateChanged(AdsLd2Channel channel)
        {
            channel.ChannelStateChanged -= FireChannelStateChange;
        }

        private void StartLd2Server()
        {
            // Locking serializes the background start from SearchAvailableChannels with the
            // synchronous one from Open. A second caller waits and then finds the server already
            // running.
            lock (this)
            {
                tracing.EnterMethod();

                // The server is started from its own folder.
                var workingDirectory = Path.GetDirectoryName(ld2Path);

                // Runs with no console window and without the shell, so FileName must be the
                // executable itself.
                var info = new ProcessStartInfo()
                {
                    FileName = ld2Path,
                    CreateNoWindow = true,
                    ErrorDialog = true,
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory
                };

                var ld2ServerProcess = Process.GetProcessesByName("Ld2.Server");

                // Both a process with that name and a successful ping are required. A process that
                // does not answer the ping causes a second start.
                isLd2Running = ld2ServerProcess.Length != 0 && AdsLd2Channel.PingRequest();

                if (isLd2Running)
                {
                    tracing.LeaveMethod();
                    return;
                }

                try
                {
                    // A missing executable makes Process.Start throw. The catch only traces it,
                    // and the flag stays false.
                    Process.Start(info);
                    // Up to three pings one second apart, and the first ping happens only after
                    // the first delay. A server that never answers costs about three seconds
                    // before the error is traced.
                    for (var i = 0; i < 3; i++)
                    {
                        if (isLd2Running)
                            break;
                        Task.Delay(1000).Wait();
                        isLd2Running = AdsLd2Channel.PingRequest();
                    }

                    if (!isLd2Running)
                    {
                        // Failure is only traced. Callers find out through the flag, and Open then
                        // reports failure.
                        tracing.Error("Failed to Start Ld2 Server");
                    }
                }
                catch (Exception ex)
                {
                    tracing.Exception(ex);
                }

                tracing.LeaveMethod();
            }
        }

        private void StopLd2Server()
        {
            // Waiting first keeps a background start that finishes late from leaving the server
            // running while the flag says it is stopped.
            if (ld2StartingTask != null && !ld2StartingTask.IsCompleted)
            {
                ld2StartingTask.Wait();
            }

            // Static call, so it acts on the server no matter which adapter or channel started it.
            AdsLd2Channel.StopLd2Server();
            isLd2Running = false;
        }
    }
}
