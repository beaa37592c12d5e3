using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>
    /// Base of the adapters' channels: the channel's connections by their ids, each made on its first
    /// request, and the members that are the same for every channel.
    /// </summary>
    public abstract class ChannelBase<TConnection> : IChannel where TConnection : IConnection
    {
        private readonly ConcurrentDictionary<string, TConnection> connections = new ConcurrentDictionary<string, TConnection>();

        protected ChannelBase(ICommunicationAdapter communicationAdapter)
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
        public abstract string Id { get; }

        /// <inheritdoc />
        public abstract string Name { get; }

        /// <inheritdoc />
        public abstract bool IsOpen { get; }

        /// <summary>Gets or sets the configuration the channel scans with.</summary>
        public string ScanPath { get; set; }

        /// <inheritdoc />
        public bool IsOperational => IsOpen;

        /// <inheritdoc />
        public virtual bool RequiresAuthentication => false;

        /// <summary>Null: a channel has no credentials of its own.</summary>
        public Credentials DefaultCredentials => null;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }

        /// <summary>Gets the connections made so far.</summary>
        public IEnumerable<TConnection> Connections => connections.Values;

        /// <inheritdoc />
        public string GetDisplayName() => Name;

        /// <inheritdoc />
        public void RemoveConnection(IConnection connection)
        {
            if (connection is TConnection known)
            {
                connections.TryRemove(IdOf(known), out _);
            }
        }

        /// <summary>The channel's connection of the id, made when there is none yet.</summary>
        public TConnection GetConnection(string id) => connections.GetOrAdd(id, NewConnection);

        /// <summary>Tells that the closed channel reports neither data nor state changes any more.</summary>
        public void RaiseClosed()
        {
            CloseDataChange?.Invoke(this, new ChannelEventArgs(this));
            CloseChannelStateChange?.Invoke(this, new ChannelEventArgs(this));
        }

        /// <summary>Whether a handler trusts the certificate; without one it is not trusted.</summary>
        public bool IsTrusted(X509Certificate2 certificate)
        {
            var args = new CertificateArgs(certificate);
            CertificateValidating?.Invoke(this, args);
            return args.IsTrusted;
        }

        /// <summary>A new connection of the channel to the id.</summary>
        protected abstract TConnection NewConnection(string id);

        /// <summary>The id the connection was made with.</summary>
        protected abstract string IdOf(TConnection connection);
    }
}
