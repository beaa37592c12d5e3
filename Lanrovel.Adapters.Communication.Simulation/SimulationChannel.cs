using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Soltano.Driver.Contracts;

namespace Lanrovel.Adapters.Communication.Simulation
{
    /// <summary>The simulation driver as a channel: its id and name are the driver's; open while the driver is initialized.</summary>
    public class SimulationChannel : IChannel
    {
        private readonly ConcurrentDictionary<string, SimulationConnection> connections = new ConcurrentDictionary<string, SimulationConnection>();

        public SimulationChannel(CommunicationAdapterSimulation communicationAdapter, IDriver driver)
        {
            CommunicationAdapter = communicationAdapter;
            Id = driver.Id;
            Name = driver.Name;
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

        /// <inheritdoc />
        public string Name { get; }

        /// <summary>Gets or sets the initialized driver; null while the channel is closed.</summary>
        public IDriver Driver { get; set; }

        /// <inheritdoc />
        public bool IsOpen => Driver != null;

        /// <summary>Gets or sets the configuration the driver scans with.</summary>
        public string ScanPath { get; set; } = string.Empty;

        /// <inheritdoc />
        public bool IsOperational => IsOpen;

        /// <inheritdoc />
        public bool RequiresAuthentication => false;

        /// <inheritdoc />
        public Credentials DefaultCredentials => null;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }

        internal IEnumerable<SimulationConnection> Connections => connections.Values;

        /// <inheritdoc />
        public string GetDisplayName() => Name;

        /// <inheritdoc />
        public void RemoveConnection(IConnection connection)
        {
            if (connection is SimulationConnection known)
            {
                connections.TryRemove(known.Id, out _);
            }
        }

        /// <summary>The channel's connection to the simulated device, made when there is none yet.</summary>
        internal SimulationConnection GetConnection(string id) => connections.GetOrAdd(id, key => new SimulationConnection(this, key));

        /// <summary>Tells that the closed channel reports neither data nor state changes any more.</summary>
        internal void RaiseClosed()
        {
            CloseDataChange?.Invoke(this, new ChannelEventArgs(this));
            CloseChannelStateChange?.Invoke(this, new ChannelEventArgs(this));
        }
    }
}
