using System;
using System.Globalization;
using Soltano.Logger.Contracts;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// Links a client to a channel by handles only, so either can be looked up again in its own
    /// dictionary.
    /// </summary>
    public class Connection : IManagedEntry
    {
        private const LogCat LogMask = LogCat.Connection | LogCat.Neop;
        // ReSharper disable once MemberCanBePrivate.Global
        // set from private Server dictionary
        public uint Handle { get; private set; }

        /// <summary>
        /// Connection ID – internally derived from Device ID, Driver ID, Port ID.
        /// </summary>
        internal string Id { get; }

        /// <summary>
        /// Handle of associated channel
        /// This pointer can be used to deactivate the connection on the SOLTANO
        /// (IConnection.Deactivate method). This relaxes the burden of the SOLTANO
        /// Service to keep channel, device and data set instances associated with
        /// additional channels alive as long as not all connections are deactivated
        /// – an automatic deactivation is forced when the client “dies”.
        /// </summary>
        internal uint HandleChannel { get; }

        /// <summary>
        /// Handle of the client
        /// </summary>
        internal uint HandleClient { get; }

        /// <summary>
        /// Handle stays 0 until the connection is added to a ManagedDictionary, which calls
        /// SetHandle.
        /// </summary>
        public Connection(uint handleChannel, string id, uint handleClient, ISoltanoLog log)
        {
            HandleChannel = handleChannel;
            Id = id;
            HandleClient = handleClient;
            log.RNeop?.Neop("new connection", Id, HandleClient, HandleChannel, LogMask);
        }

        /// <summary>
        /// Explicit interface implementation so only the owning dictionary can assign the handle
        /// after insertion.
        /// </summary>
        void IManagedEntry.SetHandle(uint handle)
        {
            // ReSharper disable once UnusedMember.Global
            Handle = handle;
        }

        public override string ToString()
        {
            // Invariant culture keeps the "Id (Handle)" text independent of the machine locale.
            return String.Format(CultureInfo.InvariantCulture, "{0} ({1})", Id, Handle);
        }
    }
}
