using Soltano.Service.Contracts;
using Soltano.Logger.Contracts;
using System;
using System.Globalization;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// The Channel class contains the logic of the IChannel service contract
    /// </summary>
    public class Channel : IManagedEntry
    {
        /// <summary>
        /// Log category mask passed with every log call of this class, so channel output can be
        /// filtered together with the Neop category.
        /// </summary>
        private const LogCat LogMask = LogCat.Channel | LogCat.Neop;
        // ReSharper disable once MemberCanBePrivate.Global
        // set from private Server dictionary
        public uint Handle { get; private set; }

        /// <summary>
        /// Channel ID – internally derived from Device ID, Driver ID, Port ID,
        /// Data Set ID
        /// </summary>
        internal string Id { get; }

        /// <summary>
        /// Name of the channel
        /// </summary>
        internal string Name { get; }

        /// <summary>
        /// Driver running the channel
        /// </summary>
        internal Driver Driver { get; }

        /// <summary>
        /// Handle of client
        /// </summary>
        internal uint HandleClient { get; }

        /// <summary>
        /// Handle stays 0 until the instance is added to a ManagedDictionary, which calls
        /// SetHandle; log output here therefore cannot show the handle yet.
        /// </summary>
        internal Channel(Driver driver, string id, string name, uint handleClient, ISoltanoLog log)
        {
            Driver = driver;
            Id = id;
            Name = name;
            HandleClient = handleClient;
            log.ROn?.On("new channel", name, driver.Name, HandleClient, LogMask);
        }

        /// <summary>
        /// Explicit interface implementation keeps the setter hidden from callers holding a
        /// Channel, so only the dictionary assigns the handle.
        /// </summary>
        void IManagedEntry.SetHandle(uint handle)
        {
            // ReSharper disable once UnusedMember.Global
            Handle = handle;
        }

        public override string ToString()
        {
            // Invariant culture keeps the "Name (Handle)" text identical on every machine locale.
            return String.Format(CultureInfo.InvariantCulture, "{0} ({1})", Name, Handle);
        }
    }
}
