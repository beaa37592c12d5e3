using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger;


namespace Soltano.Driver.Common
{
    /// <summary> generic driver common handling, to be inherited by dedicated drivers "...Driver.Impl" </summary>
    public abstract partial class DriverCommon : IDriver, IDisposable
    {
        #region fields

        /// <summary> name of driver </summary>
        public string Name { get; protected set; }
        /// <summary>id of driver provided </summary>
        public string Id { get; protected set; }
        #endregion
        #region CTor
        protected DriverCommon()
        {
        }
        #endregion

        #region Connect
        /// <summary> flag - driver is initialized </summary>
        protected bool Initialized { get; set; }

        /// <summary> access to driver configuration collected from Xml or default if failed</summary>
        protected Dictionary<string, string> ConfigData { get; } = new Dictionary<string, string>();

        /// <summary> framework function: checks availability of needed binaries, when needing initialization
        /// this function will initiate even guarding error message and result </summary>
        protected abstract void Binaries();

        /// <summary> function initializes common parameters, intended to be called first by child classes </summary>
        /// <param name="xmlName">        name of configuration file, has to be located in folder "%ProgramData%\LCommunication\Communication\Soltano\"</param>
        /// <param name="monitoringRefreshCycleDefault"> the default monitoring request cycle can be provided by driver class,
        /// this value will be loaded from driver configuration file, when the value can not be loaded this passed value will be used   </param>
        protected void InitializeCommon(string xmlName, int monitoringRefreshCycleDefault)
        {
            // If no log was injected through InitLog, a separate one is created here, because
            // every step below writes to Log.
            if (Log == null)    // log service is not initialized from UI, so it will be done now
                CreateSeparateDriverLog();

            Log.RStd?.Std(Name, "enter", LogMask, LogCat.Initialize);

            // The order matters. The config must be read before any value is taken from it, and
            // InitializeBlacklist reads BlacklistCycle and RxTimeout from ConfigData.
            Binaries();
            ReadConfigFromXml(xmlName);
            // The raw value from GetConfigValue is unboxed to uint. The default is passed as an
            // int, so whether the cast works depends on GetConfigValue converting to the requested
            // type.
            MonitoringReadCycle = (uint)DriverHelper.GetConfigValue(ConfigData, "MonitoringRefreshCycle", monitoringRefreshCycleDefault, typeof(uint), Log, LogMask);

            InitializeBlacklist();
        }

        /// <summary> frame work: preselection of scan config data, if needed </summary>
        public abstract Contracts.DrvScanResult Scan(string configData);

        /// <summary> scan devices by access path includes established connection, for base NetID relevant </summary>
        /// <param name="configData"> configData ('Name'-'Connection'-pair) = driver specific access option, e. g. "../../USB" or "192.168.10.14:4000" </param>
        /// <returns> driver specific list of devices </returns>
        public virtual DrvScanResultExtended ScanExtended(string configData)
        {
            Log.ROn?.Abort("function not provided by selected driver", LanrovelErrorCodes.ErrFuncNotProvided, LogMask, LogCat.Initialize);
            return new DrvScanResultExtended(LanrovelErrorCodes.ErrFuncNotProvided);
        }

        /// <summary> frame work: set device specific configurations via common driver framework function </summary>
        /// <param name="configData"> interface boards set parameter, e. g. NetID, defaultmask, ...</param>
        /// <returns> result of call </returns>
        public virtual DriverResult ConfigureDevice(IDictionary<string, object> configData)
        {
            Log.ROn?.Abort("function not provided by selected driver", LanrovelErrorCodes.ErrFuncNotProvided, LogMask, LogCat.Initialize);
            return new DriverResult(LanrovelErrorCodes.ErrFuncNotProvided);
        }

        /// <summary> frame work: establishes a connection to a device, e. g. via tunnel  </summary>
        /// <param name="connection"> connection path to the device into the net beginning from host service </param>
        /// <param name="configData"> interface boards config item(s) to be configured before provided connecting one e. g. "Timeout=1000" </param>
        /// <returns> result of call </returns>
        public abstract DriverResult Connect(string connection, string configData = "");

        /// <summary> frame work: closes a connection to a device, e. g. via tunnel </summary>
        /// <param name="connection"> connection path to device to be disconnected </param>
        /// <returns> result of call </returns>
        public DriverResult Disconnect(string connection)
        {
            Log.RNeop?.Neop("enter", connection, ConnectionCnt, LogMask, LogCat.Initialize);
            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, connection, ConnectionCnt, LanrovelErrorCodes.ErrNotInit, LogMask, LogCat.Initialize);
                return new DriverResult(LanrovelErrorCodes.ErrNotInit);
            }

            // The count goes down on every call that finds a link. The link itself is closed only
            // when the shared count reaches zero.
            uint connectionCnt = DecreaseConnectionsReferenceCnt(connection, out ILinkCommon link);
            if (link == null)
                return new DriverResult(LanrovelErrorCodes.ErrConnectionInvalid);

            // Only the last user of a shared link disconnects it. Earlier calls only lower the
            // reference count.
            if (connectionCnt == 0)     // last remaining connection end. disconnect
            {
                Log.RStd?.Std("disconnect", connection, link.ReferenceCnt, LogMask);
                // If the disconnect fails, the method returns early. The reference count is
                // restored, the link stays in LinkManagement and ConnectionCnt is
                // left unchanged.
                DriverResult res = link.Disconnect();
                if (res.Failed)
                {
                    Log.ROn?.Abort("disconnect failed", connection, ConnectionCnt, res.ErrorCode, LogMask, LogCat.Initialize);
                    link.ReferenceCnt++;
                    return res;
                }

                if (IsInBlacklist(connection))
                    RemoveFromBlacklist(connection, false);

                ConnectionCnt--;
                // The reference count is zero at this point, so the call removes the entry instead
                // of lowering the count again.
                RemoveConnectionFromLinkManagement(connection);
            }
            else  // other connections still exist
            {
                Log.RStd?.Std("retain", connection, link.ReferenceCnt, LogMask);
            }

            Log.RNeop?.Neop("leave", connection, ConnectionCnt, 0, LogMask, LogCat.Initialize);
            return new DriverResult();
        }
                
        /// <summary> initialize the driver </summary>
        /// <returns> result of call </returns>
        public abstract DriverResult Initialize();

        /// <summary> framework function finishes driver execution </summary>
        public virtual void Shutdown()
        {
            Log.RNeop?.Neop("enter", Name, LogMask, LogCat.Initialize);
            if (!Initialized)
            {
                Log.ROn?.Error("driver not initialized", Name, LogMask);
            }
            else
            {
                ShutdownBlacklist();
            }


            Initialized = false;
            // LogSvc is used without a null check, so InitLog must have been given a log service
            // or a separate log must exist.
            LogSvc.LogHeaderBinaryList("remove", Name, "");
            if (SeparateDriverLogCreated)
            {
                Log.RStd?.Std("leave, shutdown logging", LogMask);
                Log.Shutdown();
            }
            else
                Log.RStd?.Std("leave", Name, LogMask, LogCat.Initialize);
        }
        #endregion
        #region LinkManagement
        /// <summary> lock counter for synchronisation logging of LinkManagement </summary>
        protected byte LinkManagementLockCnt;

        protected IDictionary<string, ILinkCommon> LinkManagement { get; } = new Dictionary<string, ILinkCommon>();


        private ILinkCommon GetLink(string connection)
        {
            // This is a byte counter that only tags the sync log entries. It is incremented
            // outside the lock and wraps at 255.
            byte lockCnt = ++LinkManagementLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            ILinkCommon link;
            lock (LinkManagement)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                LinkManagement.TryGetValue(connection, out link);
            }

            Log.RSync?.Sync(SyncSteps.Leave, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);

            return link;
        }
        
        /// <summary> checks if connection has an entry in the link management</summary>
        /// <param name="connection"> network connection</param>
        /// <returns> true connection can be found</returns>
        protected bool IsConnectionInLinkManagement(string connection)
        {
            bool isConnectionInLinkManagement = false;

            byte lockCnt = ++LinkManagementLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            lock (LinkManagement)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                if (LinkManagement.ContainsKey(connection))
                {
                    isConnectionInLinkManagement = true;
                }
            }

            Log.RSync?.Sync(SyncSteps.Leave, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            return isConnectionInLinkManagement;
        }

        /// <summary>
        /// adding a connection to link management with initial reference counter not incremented </summary>
        /// <param name="connection">network address</param>
        /// <param name="link">stored link</param>
        protected void AddConnectionToLinkManagement(string connection, LinkCommon link)
        {
            byte lockCnt = ++LinkManagementLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            lock (LinkManagement)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                // Dictionary.Add throws if the connection is already present, so callers must
                // check IsConnectionInLinkManagement first.
                LinkManagement.Add(connection, link);
            }

            Log.RSync?.Sync(SyncSteps.Leave, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            Log.RNeop?.Neop("new", connection, link.ReferenceCnt, LogMask);
        }

        /// <summary>increases the reference counter of the link management entry for a given connection string</summary>
        /// <param name="connection">network address</param>
        /// <returns>value of reference counter</returns>
        protected uint IncreaseConnectionsReferenceCnt(string connection)
        {
            if (GetLinkFromLinkManagement(connection, out ILinkCommon link))
            {
                // ReferenceCnt is changed after the LinkManagement lock has been released.
                // Concurrent connects and disconnects on one link are therefore not serialised by
                // this lock.
                link.ReferenceCnt++;
            }
            else
            {
                Log.ROn?.Abort("invalid connection", connection, ConnectionCnt, LanrovelErrorCodes.ErrConnectionInvalid, LogMask, LogCat.Initialize);
                return 0;
            }

            Log.RNeop?.Neop("increased", connection, link.ReferenceCnt, LogMask);
            return link.ReferenceCnt;
        }

        /// <summary>
        /// decreases the reference counter of the link management entry for a given connection string
        /// </summary>
        /// <param name="connection">network address</param>
        /// <param name="link">stored link</param>
        /// <returns>value of reference counter</returns>
        protected uint DecreaseConnectionsReferenceCnt(string connection, out ILinkCommon link)
        {
            if (GetLinkFromLinkManagement(connection, out link))
            {
                // If the count is already zero, decrementing a uint wraps it to its maximum value,
                // assuming ReferenceCnt is unsigned like this method's return type.
                link.ReferenceCnt--;
            }
            else
            {
                Log.ROn?.Abort("invalid connection", connection, ConnectionCnt, LanrovelErrorCodes.ErrConnectionInvalid, LogMask, LogCat.Initialize);
                // A return of 0 with link set to null means the connection is unknown. Disconnect
                // tells this apart from a real count of 0 by checking link.
                return 0;
            }

            Log.RNeop?.Neop("decreased", connection, link.ReferenceCnt, LogMask);
            return link.ReferenceCnt;
        }

        /// <summary>const interface access to the link management connection link entry</summary>
        /// <param name="connection">network address</param>
        /// <param name="link">stored link</param>
        /// <returns></returns>
        private bool GetLinkFromLinkManagement(string connection, out ILinkCommon link)
        {
            bool isConnectionInLinkManagement = true;

            byte lockCnt = ++LinkManagementLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            lock (LinkManagement)
            {
                Log.RSync?.Sync(SyncSteps.Enter, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                if (!LinkManagement.TryGetValue(connection, out link))
                {
                    isConnectionInLinkManagement = false;
                }
            }

            Log.RSync?.Sync(SyncSteps.Leave, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);

            return isConnectionInLinkManagement;
        }
        /// <summary>
        /// removes the entry for a given connection from the link management </summary>
        /// <param name="connection">network address</param>
        /// <returns></returns>
        protected DriverResult RemoveConnectionFromLinkManagement(string connection)
        {
            if (!GetLinkFromLinkManagement(connection, out ILinkCommon link))
            {
                Log.ROn?.Abort("invalid connection", connection, ConnectionCnt, LanrovelErrorCodes.ErrConnectionInvalid, LogMask, LogCat.Initialize);
                return new DriverResult(LanrovelErrorCodes.ErrConnectionInvalid);
            }

            // A count of zero removes the entry. Any other count is lowered again below, so a call
            // with a nonzero count acts as a second decrement.
            if (link.ReferenceCnt == 0)  // remove link from link management
            {
                byte lockCnt = ++LinkManagementLockCnt;
                Log.RSync?.Sync(SyncSteps.Lock, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                lock (LinkManagement)
                {
                    Log.RSync?.Sync(SyncSteps.Enter, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                    LinkManagement.Remove(connection);
                }

                Log.RSync?.Sync(SyncSteps.Leave, "LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                Log.RNeop?.Neop("removed", connection, link.ReferenceCnt, LogMask);
            }
            else  // reference counter is not  0, decrease
            {
                link.ReferenceCnt--;
                Log.RStd?.Std("retain", connection, link.ReferenceCnt, LogMask);
            }

            return new DriverResult();
        }
        #endregion
        #region logging
        protected ISoltanoLog Log { get; set; }
        protected ISoltanoLogSvc LogSvc { get; set; }
        protected LogCat LogMask { get; set; }
        protected bool SeparateDriverLogCreated { get; set; }

        /// <summary> interface access for banking a Logging instance to supply a common one to the modules or
        /// each module creates its own </summary>
        /// <param name="log"> log instance </param>
        /// <param name="logSvc"> access to offer header binaries   </param>
        public virtual void InitLog(ISoltanoLog log = null, ISoltanoLogSvc logSvc = null)
        {
            if (log != null)
            {
                // An injected log and service are shared with the caller, so
                // SeparateDriverLogCreated stays false and Shutdown leaves the shared log open.
                Log = log;
                LogSvc = logSvc;
            }
            else
                CreateSeparateDriverLog();
        }

        /// <summary> log misc. binary versions </summary>
        protected void LogLoggerBinaryVersions()
        {
            // LogSvc is used without a null check, so this method needs a log service, either
            // injected or created with the separate log.
            if (Log.OnReleased)
            {
                Log.On(SoltanoLoggerInfo.Version(), LogMask);
                Log.On(SoltanoLoggerContractsInfo.Version(), LogMask);
            }

            LogSvc.LogHeaderBinaryList("add", Name, SoltanoLoggerInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoLoggerContractsInfo.Version());
        }

        /// <summary> create separate driver log, if no other logging is injected </summary>
        protected void CreateSeparateDriverLog()
        {
            // The Logging instance serves as both the log and the service. It is created with
            // Name, so Name should be set before this call.
            Logging logging = new Logging(Name);
            Log = logging;
            LogSvc = logging;
            SeparateDriverLogCreated = true;
        }
        #endregion

        /// <summary> destructor </summary>
        ~DriverCommon()
        {
            // The finalizer can run after Shutdown and then logs the removal a second time.
            // Dispose suppresses it.
            LogSvc?.LogHeaderBinaryList("remove", Name, "");
            Log?.Neop(LogMask);
        }

        /// <summary> releases the resources of the driver </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the event is released. The blacklist thread is not stopped here, so
                // Shutdown must come before Dispose or the loop waits on a disposed handle.
                TriggerBlacklistThreadEvent?.Dispose();
            }
        }


        #region Read
        /// <summary> read parameter from a device </summary>
        /// <param name="parameter"> a parameter definition </param>
        /// <returns> value and driver result </returns>
        public virtual DrvReadParameterResult ReadParameter(DrvParameter parameter)
        {
            Log.RNeop?.Neop("enter", parameter.Id, LogMask, LogCat.MeasurementSr);
            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, parameter.Id, LanrovelErrorCodes.ErrNotInit, LogMask, LogCat.MeasurementSr);
                return new DrvReadParameterResult(parameter, LanrovelErrorCodes.ErrNotInit);
            }

            // A blocked node is refused without touching the bus, so a dead device does not cost a
            // link timeout on every read.
            if (IsInBlacklist(parameter.Connection))
            {
                Log.ROn?.Abort("blacklist", parameter.Connection, parameter.Id, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.MeasurementSr);
                return new DrvReadParameterResult(parameter, LanrovelErrorCodes.ErrNodeOffline);
            }


            ILinkCommon link = GetLink(parameter.Connection);
            if (link == null)
            {
                Log.ROn?.Abort("invalid connection", parameter.Id, parameter.Connection, LanrovelErrorCodes.ErrConnectionInvalid, LogMask, LogCat.Blacklist);
                return new DrvReadParameterResult(parameter, LanrovelErrorCodes.ErrConnectionInvalid);
            }

            // Passing false turns error tracing on. CheckBlacklistNode passes true so that its
            // probe reads stay quiet.
            DrvReadParameterResult paramRes = link.ReadParameter(parameter, false);  // true: no error trace, false: error trace
            if (paramRes.Success)
            {
                Log.RNeop?.Neop("leave", parameter.Id, paramRes.Value, paramRes.ErrorCode, LogMask, LogCat.MeasurementR);
            }
            else // if connection error is due to offline activation, because offline nodes are stopped being asked
            {
                // A connection error blocks the node and is reported as ErrNodeOffline. Any other
                // error is returned unchanged.
                if (link.IsConnectionError(paramRes.ErrorCode))    // every connection error is an offline stuation
                {
                    // The check and the add are two separate lock sections. Two threads failing at
                    // once can both add the node, which raises its count to 2.
                    if (!IsInBlacklist(parameter.Connection))
                        PutToBlacklist(parameter.Connection);
                        
                    paramRes = new DrvReadParameterResult(parameter, LanrovelErrorCodes.ErrNodeOffline);
                }

                Log.ROn?.Abort(Name, parameter.Id, paramRes.ErrorCode, LogMask, LogCat.MeasurementSr);
            }

            return paramRes;
        }


        /// <summary> read list of parameter from a device or multiple devices </summary>
        /// <param name="parameters"> a list of <see cref="DrvParameter"/> parameter definitions </param>
        /// <returns> total driver result and a list of values and driver result per parameter </returns>
        public virtual DrvReadParametersResult ReadParameters(IEnumerable<DrvParameter> parameters)
        {
            if (parameters == null)
            {
                Log.ROn?.Abort("invalid parameter list", Name, LanrovelErrorCodes.ErrParamInvalid, LogMask, LogCat.MeasurementSr);
                return new DrvReadParametersResult(LanrovelErrorCodes.ErrParamInvalid);
            }

            // The sequence is materialised once so that it is not enumerated again by Count and by
            // sorting.
            IList<DrvParameter> paramList = parameters as IList<DrvParameter> ?? parameters.ToList();
            Log.RNeop?.Neop("enter", Name, paramList.Count, LogMask, LogCat.MeasurementSr);

            if (paramList.Count == 0)
            {
                Log.ROn?.Abort("empty parameter list", Name, paramList.Count, LanrovelErrorCodes.ErrParamInvalid, LogMask, LogCat.MeasurementSr);
                return new DrvReadParametersResult(LanrovelErrorCodes.ErrParamInvalid);
            }
            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, paramList.Count, LanrovelErrorCodes.ErrNotInit, LogMask, LogCat.MeasurementSr);
                return new DrvReadParametersResult(paramList, LanrovelErrorCodes.ErrNotInit);
            }

            // Duplicate parameters are dropped while grouping, so the result set can hold fewer
            // entries than the input.
            Dictionary<string, IList<DrvParameter>> sortedParameters = SortParametersByConnection(paramList);
            ConcurrentDictionary<string, DrvReadParametersResult> readResultsPerConnection = new ConcurrentDictionary<string, DrvReadParametersResult>();
            DrvReadParametersResult totalRes = new DrvReadParametersResult();

            // Unknown and blocked connections are handled here without a thread. The wait step
            // adds results only for connections that were actually started.
            StartReadPerConnectionThreads(sortedParameters, totalRes, readResultsPerConnection,
                out Dictionary<string, ILinkCommon> linkPerConnection, out Dictionary<string, Thread> readPerConnectionThreads, out List<string> blacklistConnections);

            WaitForReadPerConnectionThreads(sortedParameters, totalRes, readResultsPerConnection, linkPerConnection, readPerConnectionThreads, blacklistConnections);

            // Results are added per connection in dictionary order rather than input order.
            totalRes = SetReadParametersTotalDrvRes(totalRes);
            Log.RStd?.Std("leave", Name, paramList.Count, totalRes.NoErrCnt, totalRes.ErrorCode, LogMask, LogCat.MeasurementSr);
            return totalRes;
        }

        /// <summary> create and start one thread per network, to read parameters from different networks simultaneously
        /// post "corpse correction" after abortion concerning sporadic absent results if some threads are not able
        /// to terminate but start to write after thread has been terminated
        /// - to avoid double that "vanished" results would distort the correct result set, absent results from timed out
        /// threads are added from originating parameter lists here </summary>
        /// <param name="sortedParameters">      static: parameters to be read from diverse networks </param>
        /// <param name="totalRes">              total drive result and values + drive result for every single read parameter </param>
        /// <param name="readResultsPerConnection"> static: result container for all read result sets per connections </param>
        /// <param name="linkPerConnection">     initialized link per connection </param>
        /// <param name="readPerConnectionThreads"> running threads per connection </param>
        /// <param name="blacklistConnections"> any connections reported as "dead" </param>
        private void StartReadPerConnectionThreads(Dictionary<string, IList<DrvParameter>> sortedParameters, DrvReadParametersResult totalRes,
                                                               ConcurrentDictionary<string, DrvReadParametersResult> readResultsPerConnection,
                                                               out Dictionary<string, ILinkCommon> linkPerConnection,
                                                               out Dictionary<string, Thread> readPerConnectionThreads,
                                                               out List<string> blacklistConnections)
        {
            linkPerConnection = new Dictionary<string, ILinkCommon>();
            readPerConnectionThreads = new Dictionary<string, Thread>();
            blacklistConnections = new List<string>();
            foreach (string connection in sortedParameters.Keys)
            {
                // This is one lookup per connection. The list of blocked connections is a
                // snapshot, so a node added later in this call is still read.
                ILinkCommon link = GetLink(connection);  // read per connection
                linkPerConnection.Add(connection, link);
                if (link != null)
                {
                    if (!IsInBlacklist(connection))
                    {
                        // The lambda captures the foreach variable, which is fresh on each pass
                        // since C# 5, and the per-connection list is read once when the thread
                        // runs.
                        Thread thread = new Thread(new ThreadStart(() => { ReadPerConnectionThread(connection, link, sortedParameters[connection], readResultsPerConnection); }))
                        { Priority = Thread.CurrentThread.Priority };
                        Log.RNeop?.Neop("read", Name, connection, sortedParameters[connection].Count, thread.ManagedThreadId, LogCat.Blacklist);
                        thread.Start();

                        readPerConnectionThreads.Add(connection, thread);
                    }
                    else
                    {
                        blacklistConnections.Add(connection);
                    }
                }
                else
                {
                    foreach (DrvParameter param in sortedParameters[connection])
                    {
                        Log.ROn?.Error("invalid connection", Name, param.Id, LanrovelErrorCodes.ErrConnectionInvalid, LogMask, LogCat.Blacklist);
                        totalRes.Add(new DrvReadParameterResult(param, LanrovelErrorCodes.ErrConnectionInvalid));
                    }
                }
            }
        }

        /// <summary> wait for the per connection threads for reach one of the set m_PerDeviceRWThreadTimeout time span
        /// - abort hanging threads and post pend failed connections to a blacklist
        /// - restore absent result from originating parameter lists </summary>
        /// <param name="sortedParameters">     static: parameters to be read from diverse networks </param>
        /// <param name="totalRes">             total drive result and values + drive result for every single read parameter </param>
        /// <param name="readResultsPerConnection"> static: result container for all read result sets per connections </param>
        /// <param name="linkPerConnection">    initialized link per connection </param>
        /// <param name="readPerConnectionThreads"> running threads per connection </param>
        /// <param name="blacklistConnections"> any connections reported as "dead" </param>
        private void WaitForReadPerConnectionThreads(Dictionary<string, IList<DrvParameter>> sortedParameters, DrvReadParametersResult totalRes,
                                                                 IReadOnlyDictionary<string, DrvReadParametersResult> readResultsPerConnection,
                                                                 IReadOnlyDictionary<string, ILinkCommon> linkPerConnection,
                                                                 IReadOnlyDictionary<string, Thread> readPerConnectionThreads,
                                                                 ICollection<string> blacklistConnections)
        {
            // The timeout is read from the config on every call, so a change to ConfigData takes
            // effect on the next batch.
            PerDeviceRwThreadTimeout = (int)DriverHelper.GetConfigValue(ConfigData, "PerDeviceRWThreadTimeout", PerDeviceRwThreadTimeoutDefault, typeof(int), Log, LogMask);
            Log.RNeop?.Neop("enter", sortedParameters.Count, PerDeviceRwThreadTimeout, LogMask, LogCat.Blacklist);

            // The joins run one after another, but the threads already run in parallel, so the
            // total wait is about the slowest connection, up to the timeout for each hanging one.
            foreach (string connection in sortedParameters.Keys) // dictionary: one thread per connection = network
            {
                if (linkPerConnection[connection] != null)
                {
                    if (!blacklistConnections.Contains(connection))
                    {
                        if (readPerConnectionThreads[connection].Join(PerDeviceRwThreadTimeout))
                        {
                            // A null result means the link threw and the thread stored null. The
                            // parameters of that connection then each get ErrNodeOffline.
                            if (readResultsPerConnection[connection] != null)
                            {
                                // The indexer throws KeyNotFoundException if the thread ended
                                // without storing anything, for example when its outer catch ran.
                                totalRes.Add(readResultsPerConnection[connection]);
                                if (linkPerConnection[connection].IsConnectionError(readResultsPerConnection[connection].ErrorCode))    // every connection error is an offline stuation
                                {
                                    PutToBlacklist(connection);

                                    Log.ROn?.Error("offline", connection, sortedParameters[connection].Count, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                                    // The result is later overwritten by
                                    // SetReadParametersTotalDrvRes, which decides the final result
                                    // from the per-item codes.
                                    totalRes.SetDrvRes(new DriverResult(LanrovelErrorCodes.ErrNodeOffline));
                                }
                            }
                            else
                            {
                                Log.RNeop?.Neop("disconnected", connection, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                                totalRes.SetDrvRes(new DriverResult(LanrovelErrorCodes.ErrNodeOffline));
                                foreach (DrvParameter param in sortedParameters[connection])
                                    totalRes.Add(new DrvReadParameterResult(param, LanrovelErrorCodes.ErrNodeOffline));
                            }
                        }
                        else
                        {
                            Log.ROn?.Error("thread timeout", readPerConnectionThreads[connection].ManagedThreadId, connection, PerDeviceRwThreadTimeout, LogMask, LogCat.Blacklist);
                            // After an abort, a late TryAdd from the thread is ignored because
                            // this method does not read the dictionary again. Each parameter of
                            // the connection gets ErrReadTimeout instead.
                            readPerConnectionThreads[connection].Abort();

                            foreach (DrvParameter param in sortedParameters[connection]) // building list with corrupt result due to thread stop - parameters vanished
                            {
                                totalRes.Add(new DrvReadParameterResult(param, LanrovelErrorCodes.ErrReadTimeout));
                            }
                        }
                    }
                    else
                    {
                        foreach (DrvParameter param in sortedParameters[connection])      // building list without reading due to blacklist membership
                        {
                            Log.ROn?.Error("Blacklist", connection, param.Id, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                            totalRes.Add(new DrvReadParameterResult(param, LanrovelErrorCodes.ErrNodeOffline));
                        }
                        Log.ROn?.Error("offline", connection, sortedParameters[connection].Count, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                    }
                }
            }
        }

        /// <summary> set of parameters are read by one common link, the read results of every parameter is set in the list of
        /// results (first in given order) </summary>
        /// <param name="connection">       network connection </param>
        /// <param name="link">             used link or hop </param>
        /// <param name="parameters">       list of parameters from one device to be read </param>
        /// <param name="readResultsPerConnection"> used execution private return value for this one network connection </param>
        private void ReadPerConnectionThread(string connection, ILinkCommon link,
                                             ICollection<DrvParameter> parameters,
                                             ConcurrentDictionary<string, DrvReadParametersResult> readResultsPerConnection)
        {
            try
            {
                Log.RStd?.Std("enter", Name, connection, parameters.Count, LogMask, LogCat.Blacklist);

                DrvReadParametersResult readRes;
                try
                {
                    readRes = link.ReadParameters(parameters);
                }
                catch (Exception)     // base class exception should abort the complete thread - disconnected - (base) parameter invalid
                {
                    Log.RStd?.Std("terminate on disconnect", Name, connection, LogMask, LogCat.Blacklist);
                    // Null marks a disconnect for the wait step, so it can tell this case apart
                    // from a thread that never finished.
                    readResultsPerConnection.TryAdd(connection, null);
                    return;
                }

                // TryAdd fails only if the key already exists. Each connection has one thread, so
                // this is the single store for that key.
                if (readResultsPerConnection.TryAdd(connection, readRes))
                {
                    // NoErrCnt is cleared on a failed list result. It is counted again from the
                    // items in SetReadParametersTotalDrvRes.
                    if (readRes.Failed)
                        readRes.NoErrCnt = 0;

                    Log.RStd?.Std("leave", Name, connection, parameters.Count, readRes.NoErrCnt, readRes.ErrorCode, readRes.Success, LogMask, LogCat.Blacklist);
                }
                else
                {
                    readRes.NoErrCnt = 0;
                    Log.ROn?.Error("result storage failed", connection, parameters.Count, LogCat.Blacklist);
                }
            }
            catch (Exception ex)
            {
                Log.ROn?.Abort("on exception", ex.ToString(), LogMask, LogCat.Blacklist);
            }
        }

        /// <summary> a total result will be composed from the individual parameter results, the individual results are sorted in the order
        /// of the given enumeration </summary>
        /// <param name="totalRes"> the compilation of read results, also the total result itself is a return value </param>
        /// <returns> the total read result list and even a drive result, when all individual are not ok </returns>
        private DrvReadParametersResult SetReadParametersTotalDrvRes(DrvReadParametersResult totalRes)
        {
            // An empty set keeps its default result. That happens when every connection was
            // disconnected or returned an empty list.
            if (totalRes.ReadResults.Count == 0)
            {
                Log.RNeop?.Neop("leave", totalRes.ReadResults.Count, totalRes.ErrorCode, LogCat.Misc);
                return totalRes;
            }

            DriverResult drvRes = new DriverResult();
            int drvResCnt = 0;
            foreach (DrvReadParameterResult param in totalRes.ReadResults)
            {
                Log.RNeop?.Neop(param.Parameter.Id, param.ErrorCode, param.Success, LogCat.Misc);
                if (param.Success)
                {
                    totalRes.NoErrCnt++;
                }
                else
                {
                    // A new error is counted each time the code differs from the previous failure.
                    // For example, codes A, A, B give 2, and A, B, A give 3. With a single item it
                    // always counts as 1.
                    if ((param.ErrorCode != drvRes.ErrorCode) || (totalRes.ReadResults.Count == 1))
                    {
                        drvRes = param;
                        drvResCnt++;
                    }
                }
            }

            // One success is enough to report overall success. The failures are still visible in
            // the individual results.
            if (totalRes.NoErrCnt > 0)                        // some may be OK
            {
                totalRes.SetDrvRes(new DriverResult());
            }
            else
            {
                // The shared error is passed on only when every failure in a row had the same
                // code. Mixed codes give ErrReadAborted.
                if ((totalRes.NoErrCnt == 0) && (drvResCnt == 1)) // all are the same error (osi, upstream)
                    totalRes.SetDrvRes(drvRes);
                else    // complete failure (of list call), reason may be that the list is not corrupt instead of single parameters
                    totalRes.SetDrvRes(new DriverResult(LanrovelErrorCodes.ErrReadAborted));
            }

            Log.RNeop?.Neop("leave", totalRes.ReadResults.Count, totalRes.ErrorCode, LogCat.Misc);
            return totalRes;
        }


        /// <summary> sort parameter by connection </summary>
        /// <param name="parameters"> input parameters list </param>
        /// <returns> parameters by dictionary index connection </returns>
        private Dictionary<string, IList<DrvParameter>> SortParametersByConnection(ICollection<DrvParameter> parameters)
        {
            Log.RDbg?.Dbg("enter", parameters.Count, LogMask, LogCat.Misc);
            Dictionary<string, IList<DrvParameter>> sortedParameters = new Dictionary<string, IList<DrvParameter>>();
            foreach (DrvParameter parameter in parameters)
            {
                if (sortedParameters.ContainsKey(parameter.Connection))
                {
                    // List.Contains uses Equals, which for a class without an override means
                    // reference equality. Only the same instance given twice counts as a
                    // duplicate.
                    if (sortedParameters[parameter.Connection].Contains(parameter))
                    {
                        Log.ROn?.Error("duplicated", parameter.Id, LogMask, LogCat.Misc);
                    }
                    else
                    {
                        sortedParameters[parameter.Connection].Add(parameter);
                        Log.RDbg?.Dbg("add", parameter.Id, sortedParameters[parameter.Connection].Count, sortedParameters.Count, LogMask, LogCat.Blacklist);
                    }
                }
                else
                {
                    sortedParameters.Add(parameter.Connection, new List<DrvParameter> { parameter });
                    Log.RDbg?.Dbg("add", parameter.Id, sortedParameters[parameter.Connection].Count, sortedParameters.Count, LogMask, LogCat.Blacklist);
                }
            }

            Log.RNeop?.Neop("leave", parameters.Count, sortedParameters.Count, LogMask, LogCat.Misc);
            return sortedParameters;
        }

        #endregion
        #region Write

        /// <summary> write value to parameter </summary>
        /// <param name="valuePerParameter"> a parameter definition and a value </param>
        /// <returns> driver result </returns>
        public virtual DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest valuePerParameter)
        {
            DrvParameter param = valuePerParameter.Parameter;
            // A null value is refused before the Initialized check, so it gives ErrDataInvalid
            // even on a driver that was never initialized.
            if (valuePerParameter.Value != null)
                Log.RStd?.Std("enter", param.Id, valuePerParameter.Value, LogMask, LogCat.MeasurementR);
            else
            {
                Log.ROn?.Abort("invalid data", Name, param.Id, LanrovelErrorCodes.ErrDataInvalid, LogMask, LogCat.MeasurementR);
                return new DrvWriteParameterResult(valuePerParameter.Parameter, LanrovelErrorCodes.ErrDataInvalid);
            }

            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, param.Id, Name, LanrovelErrorCodes.ErrNotInit, LogMask, LogCat.MeasurementSr);
                return new DrvWriteParameterResult(param, LanrovelErrorCodes.ErrNotInit);
            }

            if (IsInBlacklist(param.Connection))
            {
                Log.ROn?.Abort("blacklist", param.Connection, valuePerParameter.Parameter.Id, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.MeasurementSr);
                return new DrvWriteParameterResult(param, LanrovelErrorCodes.ErrNodeOffline);
            }

            ILinkCommon link = GetLink(param.Connection);
            if (link == null)
            {
                Log.ROn?.Abort("invalid connection", Name, param.Id, valuePerParameter.Parameter.Connection, LanrovelErrorCodes.ErrConnectionInvalid, LogMask, LogCat.MeasurementSw);
                return new DrvWriteParameterResult(param, LanrovelErrorCodes.ErrConnectionInvalid);
            }

            DrvWriteParameterResult paramRes = link.WriteParameter(valuePerParameter); // Link (Profichange or osi, down hop)
            if (paramRes.Success)
            {
                Log.RStd?.Std("leave", param.Id, paramRes.ErrorCode, LogMask, LogCat.MeasurementSr);
            }
            else
            {
                if (link.IsConnectionError(paramRes.ErrorCode))    // every connection error is an offline stuation
                {
                    // This is the same check and add as on the read path. Two concurrent failures
                    // can raise the count to 2, so two disconnects are then needed to clear the
                    // entry.
                    if (!IsInBlacklist(param.Connection))
                        PutToBlacklist(param.Connection);

                    paramRes = new DrvWriteParameterResult(param, LanrovelErrorCodes.ErrNodeOffline);
                }

                Log.ROn?.Abort(Name, param.Id, paramRes.ErrorCode, LogMask, LogCat.MeasurementSr);
            }

            return paramRes;
        }


        /// <summary> write list of values to parameters of a device or multiple devices </summary>
        /// <param name="valuesPerParameters"> list of parameter definitions (with reference to connection) and values </param>
        /// <returns> total driver result and a list of drive results per parameter </returns>
        public virtual DrvWriteParametersResult WriteParameters(ICollection<DrvWriteParameterRequest> valuesPerParameters)
        {
            if (valuesPerParameters == null)
            {
                Log.ROn?.Abort("invalid parameter list", Name, LanrovelErrorCodes.ErrParamInvalid, LogMask, LogCat.MeasurementSr);
                return new DrvWriteParametersResult(LanrovelErrorCodes.ErrParamInvalid);
            }

            Log.RStd?.Std("enter", Name, valuesPerParameters.Count, LogMask, LogCat.MeasurementSr);
            if (valuesPerParameters.Count == 0)
            {
                Log.ROn?.Abort("empty parameter list", Name, LanrovelErrorCodes.ErrParamInvalid, LogMask, LogCat.MeasurementSr);
                return new DrvWriteParametersResult(LanrovelErrorCodes.ErrParamInvalid);
            }
            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, valuesPerParameters.Count, Name, LanrovelErrorCodes.ErrNotInit, LogMask, LogCat.MeasurementSr);
                return new DrvWriteParametersResult(valuesPerParameters, LanrovelErrorCodes.ErrNotInit);
            }


            // The grouping keeps the order of arrival within each connection, so the writes to one
            // device are sent in the order they were given.
            Dictionary<string, ICollection<DrvWriteParameterRequest>> sortedValuesPerParameter = SortValuesPerParameterByConnection(valuesPerParameters);
            ConcurrentDictionary<string, DrvWriteParametersResult> writeResultsPerConnection = new ConcurrentDictionary<string, DrvWriteParametersResult>();
            DrvWriteParametersResult totalRes = new DrvWriteParametersResult();

            StartWritePerConnectionThread(sortedValuesPerParameter, totalRes, writeResultsPerConnection,
                out Dictionary<string, ILinkCommon> linkPerConnection, out Dictionary<string, Thread> writePerConnectionThreads, out List<string> blacklistConnections);

            WaitForWritePerConnectionThread(sortedValuesPerParameter, totalRes, writeResultsPerConnection, linkPerConnection, writePerConnectionThreads, blacklistConnections);

            totalRes = SetWriteParametersTotalDrvRes(totalRes);
            Log.RStd?.Std("leave", valuesPerParameters.Count, totalRes.NoErrCnt, totalRes.ErrorCode, LogMask, LogCat.MeasurementSr);
            return totalRes;
        }

        /// <summary> create and start one thread per network, to write parameters to different networks simultaneously </summary>
        /// <param name="sortedValuesPerParameter"></param>
        /// <param name="totalRes"></param>
        /// <param name="writeResultsPerConnection"> result container for all write result sets per connections </param>
        /// <param name="linkPerConnection"> initialized link per connection </param>
        /// <param name="writePerConnectionThreads"> running threads per connection </param>
        /// <param name="blacklistConnections"> any connections reported as "dead" </param>
        private void StartWritePerConnectionThread(Dictionary<string, ICollection<DrvWriteParameterRequest>> sortedValuesPerParameter, DrvWriteParametersResult totalRes,
                                                               ConcurrentDictionary<string, DrvWriteParametersResult> writeResultsPerConnection,
                                                               out Dictionary<string, ILinkCommon> linkPerConnection, out Dictionary<string, Thread> writePerConnectionThreads, out List<string> blacklistConnections)
        {
            linkPerConnection = new Dictionary<string, ILinkCommon>();
            writePerConnectionThreads = new Dictionary<string, Thread>();
            blacklistConnections = new List<string>();

            foreach (string connection in sortedValuesPerParameter.Keys)
            {
                ILinkCommon link = GetLink(connection);  // write per connection
                linkPerConnection.Add(connection, link);
                if (link != null)
                {
                    if (!IsInBlacklist(connection))
                    {
                        Thread thread = new Thread(new ThreadStart(() => { WritePerConnectionThread(connection, link, sortedValuesPerParameter[connection], writeResultsPerConnection); }))
                        { Priority = Thread.CurrentThread.Priority };
                        Log.RNeop?.Neop("write", Name, connection, sortedValuesPerParameter[connection].Count, LogMask, LogCat.Blacklist);
                        thread.Start();

                        writePerConnectionThreads.Add(connection, thread);
                    }
                    else
                    {
                        blacklistConnections.Add(connection);
                    }
                }
                else
                {
                    foreach (DrvWriteParameterRequest par in sortedValuesPerParameter[connection])
                    {
                        Log.ROn?.Error("invalid connection", Name, par.Parameter.Id, LogMask, LogCat.Blacklist);
                        totalRes.Add(new DrvWriteParameterResult(par.Parameter, LanrovelErrorCodes.ErrConnectionInvalid));
                    }
                }
            }
        }

        /// <summary> wait for the per connection threads for reach one of the set m_PerDeviceRWThreadTimeout time span
        /// - abort hanging threads and post pend failed connections to a blacklist
        /// - restore absent result from originating parameter lists </summary>
        /// <param name="sortedValuesPerParameter"> static: parameters / values to be read from diverse networks </param>
        /// <param name="totalRes">                 total drive result and values + drive result for every single read parameter </param>
        /// <param name="writeResultsPerConnection">    static: result container for all read result sets per connections </param>
        /// <param name="linkPerConnection"> initialized link per connection </param>
        /// <param name="writePerConnectionThreads"> running threads per connection </param>
        /// <param name="blacklistConnections"> any connections reported as "dead" </param>
        private void WaitForWritePerConnectionThread(Dictionary<string, ICollection<DrvWriteParameterRequest>> sortedValuesPerParameter, DrvWriteParametersResult totalRes,
                                                                 IReadOnlyDictionary<string, DrvWriteParametersResult> writeResultsPerConnection,
                                                                 IReadOnlyDictionary<string, ILinkCommon> linkPerConnection,
                                                                 IReadOnlyDictionary<string, Thread> writePerConnectionThreads,
                                                                 ICollection<string> blacklistConnections)
        {
            PerDeviceRwThreadTimeout = (int)DriverHelper.GetConfigValue(ConfigData, "PerDeviceRWThreadTimeout", PerDeviceRwThreadTimeoutDefault, typeof(int), Log, LogMask);
            Log.RNeop?.Neop("enter", sortedValuesPerParameter.Count, PerDeviceRwThreadTimeout, LogMask, LogCat.Blacklist);

            foreach (string connection in sortedValuesPerParameter.Keys) // dictionary: one thread per connection = network
            {
                if (linkPerConnection[connection] != null)
                {
                    if (!blacklistConnections.Contains(connection))
                    {
                        if (writePerConnectionThreads[connection].Join(PerDeviceRwThreadTimeout))
                        {
                            if (writeResultsPerConnection[connection] != null)
                            {
                                totalRes.Add(writeResultsPerConnection[connection]);
                                if (linkPerConnection[connection].IsConnectionError(writeResultsPerConnection[connection].ErrorCode))    // every connection error is an offline stuation
                                {
                                    PutToBlacklist(connection);

                                    Log.ROn?.Error("offline", connection, sortedValuesPerParameter[connection].Count, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                                    totalRes.SetDrvRes(new DriverResult(LanrovelErrorCodes.ErrNodeOffline));
                                }
                            }
                            else
                            {
                                Log.RNeop?.Neop("disconnected", connection, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                                totalRes.SetDrvRes(new DriverResult(LanrovelErrorCodes.ErrNodeOffline));
                                foreach (DrvWriteParameterRequest par in sortedValuesPerParameter[connection])
                                    totalRes.Add(new DrvWriteParameterResult(par.Parameter, LanrovelErrorCodes.ErrNodeOffline));
                            }
                        }
                        else
                        {
                            Log.ROn?.Error("thread timeout", writePerConnectionThreads[connection].ManagedThreadId, connection, PerDeviceRwThreadTimeout, LogMask, LogCat.Blacklist);
                            // A timed-out write is reported as ErrReadTimeout, the same code used
                            // for reads. The aborted thread may have written some values already.
                            writePerConnectionThreads[connection].Abort();

                            foreach (DrvWriteParameterRequest par in sortedValuesPerParameter[connection]) // building list with corrupt result due to thread stop
                            {
                                // A write that timed out may still have reached the device, so
                                // this error does not mean that nothing was written.
                                totalRes.Add(new DrvWriteParameterResult(par.Parameter, LanrovelErrorCodes.ErrReadTimeout));
                            }
                        }
                    }
                    else
                    {
                        foreach (DrvWriteParameterRequest par in sortedValuesPerParameter[connection])   // building list without writing due to blacklist membership
                        {
                            Log.ROn?.Error("Blacklist", connection, par.Parameter.Id, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                            totalRes.Add(new DrvWriteParameterResult(par.Parameter, LanrovelErrorCodes.ErrNodeOffline));
                        }
                        Log.ROn?.Error("offline", connection, sortedValuesPerParameter[connection].Count, LanrovelErrorCodes.ErrNodeOffline, LogMask, LogCat.Blacklist);
                    }
                }
            }
        }


        /// <summary> set of parameters are written by one common link, the write results of every parameter is set in the list of
        /// results (first in given order) </summary>
        /// <param name="connection">           connection path to device to be disconnected </param>
        /// <param name="link">                 used link or hop </param>
        /// <param name="valuesPerParameters">  list of parameters / values from one device to be written </param>
        /// <param name="writeResultsPerConnection"> used execution private return value for this one network connection </param>
        private void WritePerConnectionThread(string connection, ILinkCommon link,
                                              ICollection<DrvWriteParameterRequest> valuesPerParameters,
                                              ConcurrentDictionary<string, DrvWriteParametersResult> writeResultsPerConnection)
        {
            try
            {
                Log.RStd?.Std("start", Name, connection, valuesPerParameters.Count, LogMask, LogCat.Blacklist);

                DrvWriteParametersResult writeRes;
                try
                {
                    writeRes = link.WriteParameters(valuesPerParameters);
                }
                catch (Exception)     // base class exception should abort the complete thread - disconnected - (base) parameter invalid
                {
                    Log.RStd?.Std("terminate on disconnect", Name, connection, LogMask, LogCat.Blacklist);
                    writeResultsPerConnection.TryAdd(connection, null);
                    return;
                }

                if (writeResultsPerConnection.TryAdd(connection, writeRes))
                {
                    if (writeRes.Failed)
                        writeRes.NoErrCnt = 0;

                    Log.RStd?.Std("leave", Name, connection, valuesPerParameters.Count, writeRes.NoErrCnt, writeRes.ErrorCode, writeRes.Failed, LogMask, LogCat.Blacklist);
                }
                else
                {
                    writeRes.NoErrCnt = 0;
                    Log.ROn?.Error("result storage failed", connection, valuesPerParameters.Count, LogCat.Blacklist);
                }
            }
            catch (Exception ex)
            {
                Log.ROn?.Abort("on exception", ex.ToString(), LogMask, LogCat.Blacklist);
            }
        }

        /// <summary> a total result will be composed from the individual parameter results, the individual results are sorted in the
        ///  order of the given enumeration </summary>
        /// <param name="totalRes"> the compilation of write results, also the total result itself is a return value </param>
        /// <returns>the total write results and even a drive result, when all individual are not ok  </returns>
        private DrvWriteParametersResult SetWriteParametersTotalDrvRes(DrvWriteParametersResult totalRes)
        {
            if (totalRes.WriteResults.Count == 0)
            {
                Log.RNeop?.Neop("leave", totalRes.WriteResults.Count, totalRes.ErrorCode, LogCat.Misc);
                return totalRes;
            }

            DriverResult drvRes = new DriverResult();
            int drvResCnt = 0;
            foreach (DrvWriteParameterResult param in totalRes.WriteResults)
            {
                Log.RNeop?.Neop(param.Parameter.Id, param.ErrorCode, param.Success, LogCat.Misc);
                if (param.Success)
                {
                    totalRes.NoErrCnt++;
                }
                else
                {
                    // This uses the same counting rule as for reads. Failures with alternating
                    // codes each raise the count.
                    if ((param.ErrorCode != drvRes.ErrorCode) || (totalRes.WriteResults.Count == 1))
                    {
                        drvRes = param;
                        drvResCnt++;
                    }
                }
            }

            if (totalRes.NoErrCnt > 0)                        // some may be OK
            {
                totalRes.SetDrvRes(new DriverResult());
            }
            else
            {
                if ((totalRes.NoErrCnt == 0) && (drvResCnt == 1) ) // all are the same error (osi, upstream)
                    totalRes.SetDrvRes(drvRes);
                else    // complete failure (of list call), reason may be that the list is not corrupt instead of single parameters
                    totalRes.SetDrvRes(new DriverResult(LanrovelErrorCodes.ErrReadAborted));
            }

            Log.RNeop?.Neop("leave", totalRes.WriteResults.Count, totalRes.ErrorCode, LogCat.Misc);
            return totalRes;
        }


        /// <summary> sort parameter by connection </summary>
        /// <param name="valuesPerParameters"> input parameters list </param>
        /// <returns> parameters / values by dictionary index connection </returns>
        private Dictionary<string, ICollection<DrvWriteParameterRequest>> SortValuesPerParameterByConnection(ICollection<DrvWriteParameterRequest> valuesPerParameters)
        {
            Log.RDbg?.Dbg("enter", valuesPerParameters.Count, LogMask, LogCat.Misc);
            Dictionary<string, ICollection<DrvWriteParameterRequest>> sortedValuesPerParameter = new Dictionary<string, ICollection<DrvWriteParameterRequest>>();
            foreach (DrvWriteParameterRequest par in valuesPerParameters)
            {
                if (sortedValuesPerParameter.ContainsKey(par.Parameter.Connection))
                {
                    // Contains uses Equals on the request, so unless the request type overrides
                    // it, only the same instance given twice is skipped.
                    if (sortedValuesPerParameter[par.Parameter.Connection].Contains(par))
                    {
                        Log.ROn?.Error("duplicated", par.Parameter.Id, par.Value, LogMask, LogCat.Misc);
                    }
                    else
                    {
                        sortedValuesPerParameter[par.Parameter.Connection].Add(par);
                        Log.RDbg?.Dbg("add", par.Parameter.Id, sortedValuesPerParameter[par.Parameter.Connection].Count, sortedValuesPerParameter.Count, LogMask, LogCat.Misc);
                    }
                }
                else
                {
                    sortedValuesPerParameter.Add(par.Parameter.Connection, new List<DrvWriteParameterRequest> { par });
                    Log.RDbg?.Dbg("add", par.Parameter.Id, sortedValuesPerParameter[par.Parameter.Connection].Count, sortedValuesPerParameter.Count, LogMask, LogCat.Misc);
                }
            }

            Log.RStd?.Std("leave", valuesPerParameters.Count, sortedValuesPerParameter.Count, LogMask, LogCat.Misc);
            return sortedValuesPerParameter;
        }
        #endregion
        #region misc.

        /// <summary> read monitoring cycle time - used in contract library - in milliseconds </summary>
        public uint MonitoringReadCycle { get; protected set; }

        /// <summary> number of open connections - for internal use </summary>
        protected int ConnectionCnt { get; set; }

        /// <summary> maximum timeout threads reading / writing per connection </summary>
        public int PerDeviceRwThreadTimeout { get; protected set; } = PerDeviceRwThreadTimeoutDefault;

        /// <summary> default max. cycle of checking if accessing device has timed out </summary>
        private const int PerDeviceRwThreadTimeoutDefault = 10000;
        #endregion
    }
}
