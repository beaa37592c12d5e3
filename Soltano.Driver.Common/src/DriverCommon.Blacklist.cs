using System;
using System.Collections.Generic;
using System.Threading;

using Soltano.ErrorCodes;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;


namespace Soltano.Driver.Common
{
    public partial class DriverCommon
    {
        #region fields

        /// <summary> lock counter for synchronisation logging of Blacklist </summary>
        private byte _blacklistLockCnt;

        /// <summary> a dictionary for each connection, which has been recognized as being offline and is checked within a certain cycle </summary>
        private Dictionary<string, uint> Blacklist { get; set; }

        /// <summary> the cycle of checking if nodes from Blacklist have come online </summary>
        private int BlackListCycle { get; set; }

        /// <summary> the default max. cycle of checking if nodes from Blacklist have come online </summary>
        private const int BlackListCycleDefault = 5000;

        /// <summary> timeout of thread checking if node from Blacklist has come online </summary>
        private int CheckBlacklistNodeThreadTimeout { get; set; }

        /// <summary> default maximum timeout for receive detection </summary>
        private const int ReceiveTimeoutDefault = 1000;

        /// <summary> thread enumerating devices in Blacklist and checking online state </summary>
        private Thread BlacklistThread { get; set; }

        /// <summary> flag indicating shutdown of BlacklistThread </summary>
        private bool TerminateBlacklistThread { get; set; }

        /// <summary> thread trigger for BlacklistThread </summary>
        private AutoResetEvent TriggerBlacklistThreadEvent { get; set; }
        #endregion

        #region BlacklistThread
        /// <summary> method initializing Blacklist and starting BlacklistThread </summary>
        protected void InitializeBlacklist()
        {
            //**
            //* blacklist
            //**
            Blacklist = new Dictionary<string, uint>();
            
            //**
            //* BlacklistThread
            //**
            TriggerBlacklistThreadEvent = new AutoResetEvent(false);
            // The flag is cleared before the thread starts, so a driver that was shut down and
            // initialized again runs its check loop once more.
            TerminateBlacklistThread = false;

            // BlacklistCycle is a wait target in milliseconds measured from the start of each
            // pass, so a pass that takes longer than the cycle starts the next one at once.
            BlackListCycle = (int)DriverHelper.GetConfigValue(ConfigData, "BlacklistCycle", BlackListCycleDefault, typeof(int), Log, LogMask);
            // Each node check thread may run for twice the configured receive timeout, because a
            // check does a reconnect and then a read, each of which can wait for a response. With
            // the default of 1000 this gives 2000 ms.
            CheckBlacklistNodeThreadTimeout = ((int)DriverHelper.GetConfigValue(ConfigData, "RxTimeout", ReceiveTimeoutDefault, typeof(int), Log, LogMask)) * 2;

            // The thread runs below normal priority so that the offline checks yield to the read
            // and write threads on live connections.
            BlacklistThread = new Thread(new ThreadStart(BlacklistThreadProcedure)) { Priority = ThreadPriority.BelowNormal };
            BlacklistThread.Start();

            Log.RNeop?.Neop("Blacklist initialized", LogMask, LogCat.Misc);
        }

        /// <summary> method ending BlacklistThread, by Shutdown or by an Initialize that failed after starting it </summary>
        protected void ShutdownBlacklist()
        {
            // The flag is set before the event so that the woken thread sees it when its loop
            // condition is checked again.
            TerminateBlacklistThread = true;
            Log.RSync?.Sync(SyncSteps.Signal, "TriggerBlacklistThreadEvent", TriggerBlacklistThreadEvent.GetHashCode());
            TriggerBlacklistThreadEvent.Set();
            // The thread gets two cycles to finish its current pass, including its node-check
            // joins. For example, the default of 5000 allows 10000 ms before the thread is
            // aborted.
            if(!BlacklistThread.Join(BlackListCycle*2))
                BlacklistThread.Abort();
        }




        //***********
        #region blacklist
        /// <summary> adds connection to Blacklist, increases counter if just existent </summary>
        /// <param name="connection"> network address </param>
        private void PutToBlacklist(string connection)
        {
            uint failureCnt;
            // The lock counter is a byte and only tags the sync log entries. It wraps after 255,
            // is incremented outside any lock, and has no part in the locking itself.
            byte lockCnt = ++_blacklistLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "Blacklist", Blacklist.GetHashCode(), lockCnt);
            lock (Blacklist)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "Blacklist", Blacklist.GetHashCode(), lockCnt);
                // A repeated failure raises the count rather than adding a second entry. The count
                // is the number of RemoveFromBlacklist(connection, false) calls needed before the
                // entry is removed.
                if (!Blacklist.ContainsKey(connection))
                {
                    Blacklist.Add(connection, 1);
                }
                else
                {
                    Blacklist[connection]++;
                }

                // The count is copied while the lock is held so that the log line below cannot
                // report a value changed by another thread.
                failureCnt = Blacklist[connection];
            }
            Log.RSync?.Sync(SyncSteps.Leave, "Blacklist", Blacklist.GetHashCode(), lockCnt);


            // Setting the event wakes the check thread early, so a newly failed node is checked
            // without waiting out the rest of the cycle.
            Log.RSync?.Sync(SyncSteps.Signal, "TriggerBlacklistThreadEvent", TriggerBlacklistThreadEvent.GetHashCode());
            TriggerBlacklistThreadEvent.Set();

            Log.RStd?.Std(connection, failureCnt, LogMask, LogCat.Blacklist);
        }

        /// <summary> removes connection to Blacklist </summary>
        /// <param name="connection"> network address </param>
        /// <param name="all"> true: the connection will be removed from the blacklist, false: counter will be decreased without remove condition </param>
        private void RemoveFromBlacklist(string connection, bool all)
        {
            string resultConnectionRemoval = "remove";
            uint currentFailureCnt = 0;
            bool found = true;

            byte lockCnt = ++_blacklistLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "Blacklist", Blacklist.GetHashCode(), lockCnt);
            lock (Blacklist)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "Blacklist", Blacklist.GetHashCode(), lockCnt);
                if (Blacklist.ContainsKey(connection))
                {
                    // The count is lowered even when all is true. In that case the entry is
                    // removed anyway, so the new value only matters on the retain path.
                    Blacklist[connection]--;
                    // The entry goes when its count reaches zero or when all is set. For example,
                    // a count of 3 with all false becomes 2 and is kept.
                    if ((Blacklist[connection] == 0) || all)
                    {
                        Blacklist.Remove(connection);
                    }
                    else
                    {
                        resultConnectionRemoval = "retain";
                        currentFailureCnt = Blacklist[connection];
                    }
                }
                else
                    found = false;

            }

            Log.RSync?.Sync(SyncSteps.Leave, "Blacklist", Blacklist.GetHashCode(), lockCnt);



            if (found)
            {
                Log.RStd?.Std(resultConnectionRemoval, connection, currentFailureCnt, all, LogMask, LogCat.Blacklist);
            }
            else
                Log.ROn?.Error("not found", connection, LogMask, LogCat.Blacklist);
        }

        /// <summary> checks for connection in Blacklist </summary>
        /// <param name="connection"> network address </param>
        /// <returns></returns>
        private bool IsInBlacklist(string connection)
        {
            byte lockCnt = ++_blacklistLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "Blacklist", Blacklist.GetHashCode(), lockCnt);
            bool found;
            // This is the same lock that CheckBlacklistNodeThreadProcedure holds for a whole node
            // check, so a read or write on any connection can wait here until a slow check
            // finishes.
            lock (Blacklist)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "Blacklist", Blacklist.GetHashCode(), lockCnt);
                found = Blacklist.ContainsKey(connection);
            }

            Log.RSync?.Sync(SyncSteps.Leave, "Blacklist", Blacklist.GetHashCode(), lockCnt);

            if (found)
                Log.RDbg?.Dbg(connection, LogMask, LogCat.Blacklist);
            return found;
        }
        //***********
        #endregion

        #region BlacklistThread
        /// <summary> procedure checks every 5 seconds all blacklisted nodes </summary>
        private void BlacklistThreadProcedure()
        {
            Log.RNeop?.Neop("start", LogMask, LogCat.Blacklist);

            while (!TerminateBlacklistThread)
            {
                DateTime dtStart = DateTime.UtcNow;

                //***********
                #region BlacklistThread
                #region extract address list from Blacklist
                List<string> connectionList = new List<string>();

                byte lockCnt = ++_blacklistLockCnt;
                Log.RSync?.Sync(SyncSteps.Lock, "Blacklist", Blacklist.GetHashCode(), lockCnt);
                // The keys are copied under the lock and the checks then run on the copy, so the
                // check threads can remove entries without changing a collection that is being
                // enumerated.
                lock (Blacklist)
                {
                    Log.RSync?.Sync(SyncSteps.Enter, "Blacklist", Blacklist.GetHashCode(), lockCnt);
                    foreach (string address in Blacklist.Keys)
                        connectionList.Add(address);
                }

                Log.RSync?.Sync(SyncSteps.Leave, "Blacklist", Blacklist.GetHashCode(), lockCnt);
                #endregion

                if (connectionList.Count > 0)
                {
                    Log.RNeop?.Neop(connectionList.Count, LogMask, LogCat.Blacklist);
                    Dictionary<string, Thread> nodeCheckThreads = new Dictionary<string, Thread>();
                    foreach (string connection in connectionList)
                    {
                        // The lambda captures the foreach variable. Since C# 5 that variable is
                        // fresh on each pass, so each thread gets its own connection.
                        Thread checkThread = new Thread(new ThreadStart(() => { CheckBlacklistNodeThreadProcedure(connection); })) { Priority = ThreadPriority.BelowNormal };
                        checkThread.Start();
                        nodeCheckThreads.Add(connection, checkThread);
                    }

                    // The joins run one after another. Each has its own timeout, so with n hanging
                    // nodes one pass can take up to n times CheckBlacklistNodeThreadTimeout.
                    foreach (string connection in connectionList)
                    {
                        if (!nodeCheckThreads[connection].Join(CheckBlacklistNodeThreadTimeout))
                            nodeCheckThreads[connection].Abort();
                    }
                }

                #endregion
                //***********



                double wait = BlackListCycle - (DateTime.UtcNow - dtStart).TotalMilliseconds;
                // If the pass already used up the whole cycle, the loop skips the wait and starts
                // the next pass at once.
                if (wait > 0)
                {
                    Log.RSync?.Sync(SyncSteps.WaitStarted, "TriggerBlacklistThreadEvent", TriggerBlacklistThreadEvent.GetHashCode());
                    // The wait ends either when the cycle elapses or when the event is set by
                    // PutToBlacklist or Shutdown. The loop condition is checked again afterwards
                    // in both cases.
                    bool triggerEvent = TriggerBlacklistThreadEvent.WaitOne((int)wait);
                    Log.RSync?.Sync(SyncSteps.WaitFinished, "TriggerBlacklistThreadEvent", TriggerBlacklistThreadEvent.GetHashCode(), triggerEvent);
                }
            }

            Log.RNeop?.Neop("terminate", LogMask, LogCat.Blacklist);
        }

        /// <summary> procedure checks blacklisted nodes </summary>
        /// <param name="connection"> network connection </param>
        private void CheckBlacklistNodeThreadProcedure(string connection)
        {
            Log.RNeop?.Neop(connection, LogMask, LogCat.Blacklist);
            // The lock is held across the whole reconnect and read, as the summary of
            // CheckBlacklistNode requires. RemoveFromBlacklist locks Blacklist again on the same
            // thread, which Monitor allows because it is re-entrant.
            lock (Blacklist)
            {
                if (CheckBlacklistNode(connection))
                    RemoveFromBlacklist(connection, true);
            }
        }

        /// <summary> procedure checks single blacklisted node, blacklist is not locked here, but has to be locked outside
        /// to avoid modification of Blacklist while processing single entry </summary>
        /// <param name="connection"> connectoin to check (normally blacklisted) </param>
        /// <returns></returns>
        public virtual bool CheckBlacklistNode(string connection)
        {
            Log.RNeop?.Neop("enter", connection, LogMask, LogCat.Blacklist);

            try
            {
                // A true return means the entry may be removed. That covers an answered read, an
                // error that is not a connection error, a missing link and any exception, so only
                // a failed reconnect or a connection error keeps the node blocked.
                ILinkCommon link = GetLink(connection);
                if (link != null)
                {
                    DriverResult drvResReconnect = link.ReconnectBus();

                    if (drvResReconnect.Success)  // retry to read (diagnosis) parameter
                    {

                        // This is a fixed probe read sent to the device once the bus has
                        // reconnected. Only the kind of error it returns decides whether the node
                        // counts as reachable.
                        DrvParameter param = new DrvParameter(connection, 0, 0x1000, 0x00, 4);
                        DrvReadParameterResult readRes = link.ReadParameter(param, true);

                        if (readRes.Success)
                        {
                            Log.RStd?.Std("reconnected", connection, readRes.ErrorCode, LogMask, LogCat.Blacklist);
                            return true;   // node online - clean
                        }
                        else
                        {
                            // Any error that is not a connection error means the device did
                            // answer, so the node is treated as reachable again.
                            if (!link.IsConnectionError(readRes.ErrorCode))
                            {
                                Log.RStd?.Std("reconnected", connection, readRes.ErrorCode, LogMask, LogCat.Blacklist);    // device offline
                                return true;
                            }
                            else
                                Log.ROn?.Error("no valid response", connection, drvResReconnect.ErrorCode, LogMask, LogCat.Blacklist);
                        }
                    }
                    else
                    {
                        Log.ROn?.Error("no reconnect", connection, drvResReconnect.ErrorCode, LogMask, LogCat.Blacklist);
                    }

                    return false;
                }
                else
                {
                    // With no link there is nothing left to check, so the entry is dropped rather
                    // than kept forever.
                    Log.ROn?.Abort("remove, missing link", connection, LogMask, LogCat.Blacklist);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The catch also takes the ThreadAbortException raised when
                // BlacklistThreadProcedure aborts this check. That exception is rethrown at the
                // end of the catch block, so the thread still ends.
                Log.ROn?.Catch("ABORT", connection, ex.ToString(), LogMask, LogCat.Blacklist);
                return true;     // if assembly has changed, catch abort exception 
            }
        }
        //***********
        #endregion
        #endregion

    }
}
