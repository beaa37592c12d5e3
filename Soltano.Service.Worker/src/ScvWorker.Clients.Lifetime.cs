/*
 * Looks up a registered client by handle under the _registeredClients lock and sets its
 * LifetimeEvent. This happens once per request, or repeatedly from a dedicated thread for a
 * simulated lifetime. The lock is held only for the indexer read, and the event is set after it is
 * released.
 */
using System.Threading;
using Lanrovel.SOLTANO.Reference;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;

namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker
    {
        /// <summary>
        /// Each request that names a client calls this first. A found client has its LifetimeEvent
        /// set before the result returns, and a null lookup result becomes SoltanoClntHandNvalid
        /// with ServerError.
        /// </summary>
        private GetClientResult GetClientAndSetLifetimeEvent(uint handleClient)
        {
            // The counter tags the BeforeLock, Locked and Release sync log entries of this one
            // lock pass, so the three entries share a number.
            var lockCnt = ++_registeredClientsLockCnt;
            _log.RSync?.Sync(SyncSteps.BeforeLock, "_registeredClients", _registeredClients.GetHashCode(), lockCnt);
            Client client;
            lock (_registeredClients)
            {
                _log.RSync?.Sync(SyncSteps.Locked, "_registeredClients", _registeredClients.GetHashCode(), lockCnt);
                client = _registeredClients[handleClient];
            }
            _log.RSync?.Sync(SyncSteps.Release, "_registeredClients", _registeredClients.GetHashCode(), lockCnt);

            if (client != null)
            {
                _log.RDbg?.Dbg("found", handleClient, client.Id, LogCat.ScWrkr);
                _log.RSync?.Sync(SyncSteps.Waits, "LifetimeEvent", client.LifetimeEvent.GetHashCode(), null);
                client.LifetimeEvent.Set();
                return new GetClientResult(client);
            }
            _log.RNeop?.Neop("ABORT: invalid client", handleClient, (uint)ErrorCode.SoltanoClntHandNvalid, LogCat.ScWrkr);
            return new GetClientResult(new Error((uint)ErrorCode.SoltanoClntHandNvalid, (uint)SvrResult.ServerError));
        }

        /// <summary>
        /// Thread body. handleClient arrives as object and must hold a boxed uint for the cast
        /// below to succeed. When no client is found, it goes straight to the final log and
        /// returns.
        /// </summary>
        private void LifetimeEventSetThread(object handleClient)
        {
            var lockCnt = ++_registeredClientsLockCnt;
            _log.RSync?.Sync(SyncSteps.BeforeLock, "_registeredClients", _registeredClients.GetHashCode(), lockCnt);
            Client client;
            lock (_registeredClients)
            {
                _log.RSync?.Sync(SyncSteps.Locked, "_registeredClients", _registeredClients.GetHashCode(), lockCnt);
                client = _registeredClients[(uint)handleClient];
            }
            _log.RSync?.Sync(SyncSteps.Release, "_registeredClients", _registeredClients.GetHashCode(), lockCnt);

            if (client != null)
            {
                _log.ROn?.Warn("client lifetime simulated", (uint)handleClient, client.Timeout, client.TerminateLifetimeThread, SimulatedLifetimeEventCycle, LogCat.ScWrkr);
                // TerminateLifetimeThread is read again on each cycle, so the loop stops within
                // about one SimulatedLifetimeEventCycle after it turns true.
                while (!client.TerminateLifetimeThread)
                {
                    _log.RSync?.Sync(SyncSteps.Waits, "LifetimeEvent", client.LifetimeEvent.GetHashCode(), null);
                    client.LifetimeEvent.Set();
                    Thread.Sleep(SimulatedLifetimeEventCycle);
                }
            }
            _log.Neop("leave");
        }
    }
}
