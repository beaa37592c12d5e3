using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Softing.Opc.Ua.Client;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// The channel to controllers over OPC UA. Open, it holds the client application that the
    /// sessions of its connections are made with; a controller's certificate that the trusted store
    /// does not hold is handed to the <see cref="CertificateValidating"/> handlers.
    /// </summary>
    public class OpcUaChannel : IChannel
    {
        public const string ChannelName = "EASY OPC UA";

        private readonly ConcurrentDictionary<string, OpcUaConnection> connections = new ConcurrentDictionary<string, OpcUaConnection>();

        public OpcUaChannel(CommunicationAdapterOpcUa communicationAdapter)
        {
            CommunicationAdapter = communicationAdapter;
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
        public string Id => ChannelName;

        /// <inheritdoc />
        public string Name => ChannelName;

        /// <summary>Gets or sets the client application; null while the channel is closed.</summary>
        public UaApplication Application { get; set; }

        /// <inheritdoc />
        public bool IsOpen => Application != null;

        /// <inheritdoc />
        public string ScanPath { get; set; }

        /// <inheritdoc />
        public bool IsOperational => IsOpen;

        /// <inheritdoc />
        public bool RequiresAuthentication => true;

        /// <summary>Null: without credentials a connection logs in as the controller's default user.</summary>
        public Credentials DefaultCredentials => null;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }

        internal IEnumerable<OpcUaConnection> Connections => connections.Values;

        /// <inheritdoc />
        public string GetDisplayName() => Name;

        /// <inheritdoc />
        public void RemoveConnection(IConnection connection)
        {
            if (connection is OpcUaConnection known)
            {
                connections.TryRemove(known.Id, out _);
            }
        }

        /// <summary>The channel's connection to the controller, made when there is none yet.</summary>
        internal OpcUaConnection GetConnection(string id) => connections.GetOrAdd(id, key => new OpcUaConnection(this, key));

        /// <summary>Whether a handler trusts the controller's certificate; without one it is not trusted.</summary>
        internal bool IsTrusted(X509Certificate2 certificate)
        {
            var args = new CertificateArgs(certificate);
            CertificateValidating?.Invoke(this, args);
            return args.IsTrusted;
        }
    }
}
