using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lanrovel.Adapters.Communication.GDD.Contracts;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.GDD
{
    /// <summary>The channel of one GDD driver, named as the driver; its connections are devices by address.</summary>
    public class GddChannel : IChannel
    {
        private readonly ConcurrentDictionary<string, GddConnection> connections = new ConcurrentDictionary<string, GddConnection>();

        public GddChannel(CommunicationAdapterGdd communicationAdapter, IDriver driver)
        {
            CommunicationAdapter = communicationAdapter;
            Driver = driver;
        }

        /// <inheritdoc />
        public event EventHandler<CertificateArgs> CertificateValidating;

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> CloseDataChange;

        /// <inheritdoc />
        public event EventHandler<ChannelEventArgs> CloseChannelStateChange;

        public IDriver Driver { get; }

        /// <inheritdoc />
        public ICommunicationAdapter CommunicationAdapter { get; }

        /// <inheritdoc />
        public string Id => Driver.Name;

        /// <inheritdoc />
        public string Name => Driver.Name;

        /// <inheritdoc />
        public bool IsOpen { get; internal set; }

        /// <inheritdoc />
        public string ScanPath { get; set; }

        /// <inheritdoc />
        public bool IsOperational => IsOpen;

        /// <inheritdoc />
        public bool RequiresAuthentication => false;

        /// <inheritdoc />
        public Credentials DefaultCredentials => null;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }

        internal ICollection<GddConnection> Connections => connections.Values;

        /// <inheritdoc />
        public string GetDisplayName() => Name;

        /// <inheritdoc />
        public void RemoveConnection(IConnection connection)
        {
            if (connection is GddConnection gddConnection)
            {
                connections.TryRemove(gddConnection.Address, out _);
            }
        }

        internal GddConnection GetConnection(string address) => connections.GetOrAdd(address, id => new GddConnection(this, id));
    }
}
