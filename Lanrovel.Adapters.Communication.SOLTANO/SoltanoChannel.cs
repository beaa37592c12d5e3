using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.SOLTANO
{
    /// <summary>
    /// A driver of the Soltano service: its id is the driver's, its handle the service's channel
    /// once open. The items added to it are monitored in one monitoring group of the service.
    /// </summary>
    public class SoltanoChannel : IChannel
    {
        private readonly ConcurrentDictionary<string, SoltanoConnection> connections = new ConcurrentDictionary<string, SoltanoConnection>();

        public SoltanoChannel(CommunicationAdapterSoltano communicationAdapter, string id)
        {
            CommunicationAdapter = communicationAdapter;
            Id = id;
        }

        /// <inheritdoc />
        public event EventHandler<CertificateArgs> CertificateValidating;

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> CloseDataChange;

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> CloseChannelStateChange;

        /// <inheritdoc />
        public ICommunicationAdapter CommunicationAdapter { get; }

        /// <inheritdoc />
        public string Id { get; }

        /// <summary>Gets the driver's id: the service names its drivers by their ids only.</summary>
        public string Name => Id;

        /// <summary>Gets or sets the service's handle of the open channel.</summary>
        public uint Handle { get; set; }

        /// <inheritdoc />
        public bool IsOpen => Handle != 0;

        /// <summary>Gets or sets the configuration the driver scans with.</summary>
        public string ScanPath { get; set; }

        /// <inheritdoc />
        public bool IsOperational => IsOpen;

        /// <inheritdoc />
        public bool RequiresAuthentication => false;

        /// <inheritdoc />
        public Credentials DefaultCredentials => null;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }

        /// <summary>Gets or sets the service's handle of the channel's monitoring group; 0 while there is none.</summary>
        internal uint MonitoringGroup { get; set; }

        /// <summary>Gets or sets the count of updates received from the monitoring group so far.</summary>
        internal uint Received { get; set; }

        /// <summary>Gets or sets the timer that fetches the group's updates; null while there is no group.</summary>
        internal Timer Poll { get; set; }

        /// <summary>Gets the monitored items by their entry handles.</summary>
        internal ConcurrentDictionary<uint, SoltanoItem> Items { get; } = new ConcurrentDictionary<uint, SoltanoItem>();

        internal IEnumerable<SoltanoConnection> Connections => connections.Values;

        /// <inheritdoc />
        public string GetDisplayName() => Name;

        /// <inheritdoc />
        public void RemoveConnection(IConnection connection)
        {
            if (connection is SoltanoConnection known)
            {
                connections.TryRemove(known.Id, out _);
            }
        }

        /// <summary>The channel's connection to the device, made when there is none yet.</summary>
        internal SoltanoConnection GetConnection(string id) => connections.GetOrAdd(id, key => new SoltanoConnection(this, key));

        /// <summary>Tells that the closed channel reports neither data nor state changes any more.</summary>
        internal void RaiseClosed()
        {
            CloseDataChange?.Invoke(this, new ChannelEventArgs(this));
            CloseChannelStateChange?.Invoke(this, new ChannelEventArgs(this));
        }
    }
}
