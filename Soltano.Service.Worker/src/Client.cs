using System.Threading;
using Soltano.Logger.Contracts;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// The Client class object provides local access to a client intialized class
    /// object in the IClient service contract.
    /// </summary>
    public class Client : IManagedEntry
    {
        /// <summary>
        /// Log category mask passed with every log call of this class, so client output can be
        /// filtered together with the Neop category.
        /// </summary>
        private const LogCat LogMask = LogCat.Client | LogCat.Neop;
        // ReSharper disable once MemberCanBePrivate.Global
        // set from private Server dictionary
        public uint Handle { get; private set; }

        /// <summary>
        /// Name of the client
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// State “Lifetime” (autonomous clients only) – a system event object
        /// (see lifetime monitoring)
        /// </summary>
        public AutoResetEvent LifetimeEvent { get; }

        /// <summary>
        /// A thread dedicated for lifetime monitoring (see Server)
        /// </summary>
        public Thread LifetimeThread { get; }

        /// <summary>
        /// Terminates the lifetime thread in a normal sequence
        /// </summary>
        public bool TerminateLifetimeThread { get; set; }

        /// <summary>
        /// Timeout in seconds to keep connections alive after client has gone.
        /// </summary>
        public uint Timeout { get; }

        /// <summary>
        /// The event and thread are created by the caller and only stored here; Handle stays 0
        /// until the client is added to a ManagedDictionary.
        /// </summary>
        public Client(string id, uint timeout, AutoResetEvent lifetimeEvent, Thread lifetimeThread, ISoltanoLog log)
        {
            Id = id;
            Timeout = timeout;
            LifetimeEvent = lifetimeEvent;
            LifetimeThread = lifetimeThread;
            log.RNeop?.Neop("new client", Id, Timeout, LogMask);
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
    }
}
