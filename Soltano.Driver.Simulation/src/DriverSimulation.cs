/*
 * Simulates a device driver that invents nodes instead of talking to hardware. Initialize works in
 * one of two modes. Numbered mode builds a node count and a list of device types from config
 * flags. File mode reads a semicolon-separated file that maps addresses to types. Scan and Connect
 * read the fields set by Initialize, so they return ErrNotInit until it has succeeded. Connect
 * picks a type for the address, builds a LinkSimulation with that type and the read delays, opens
 * it, and registers it in the LinkManagement table shared with DriverCommon.
 */
using System.Collections.Generic;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;
using Soltano.Driver.Common;
using System;
using System.Collections.ObjectModel;
using System.IO;

#pragma warning disable CA1801
#pragma warning disable CA1862
#pragma warning disable 168

namespace Soltano.Driver.Simulation
{
    /// <summary>SOLTANO Simulation driver</summary>
    public class DriverSimulation : DriverCommon
    {
        #region constants

        // for initialization
        private const string LocalName = "SOLTANO.Simulation";
        private const string ChannelGuid = "{9C4DFAE0-AD00-48DE-8CAD-741CD7D8ED21}";
        private const int MonitoringRefreshCycleDefault = 200;
        private const int NodeCntDefault = 10;
        private const int TypeByRandomDefault = 0;
        /// <summary>
        /// Connect draws a random type only when this is 1; any other value derives the type from
        /// the numeric address.
        /// </summary>
        private int _typeByRandom;
        /// <summary>
        /// Both read-delay defaults are fallbacks for GetConfigValue and are also the values
        /// DefaultConfig registers; Connect passes the read values to each link as strings.
        /// </summary>
        private const int ReadDelayPerParameterDefault = 1;
        private int _readDelayPerParameter;
        private const int ReadDelayPerAccessDefault = 5;
        private int _readDelayPerAccess;

        #endregion

        #region variables

        /// <summary>
        /// Number of ids Scan yields in numbered mode; Initialize overwrites it from NodeCnt.
        /// </summary>
        private int _nodeCnt = NodeCntDefault;
        /// <summary>
        /// Selected types in fixed order 8400, 9400, I550, I950; Connect indexes into it, so the
        /// order decides which address gets which type.
        /// </summary>
        private Collection<string> _simulatedTypes;
        private readonly Random _random;
        /// <summary>
        /// Set only in the file branch of Initialize; it decides whether _simulatedTypes or
        /// _typesPerIds is used, and the other one stays null.
        /// </summary>
        private bool _configByFile;
        /// <summary>
        /// Maps each address read from the file to its type string; its keys are the node ids in
        /// file mode.
        /// </summary>
        private Dictionary<string,string> _typesPerIds;

        #endregion

        #region constructor / destructor

        /// <summary>SOLTANO Simulation driver constructor</summary>
        public DriverSimulation()
        {
            // don't initialize due dependency on log mask
            // needs to initialized immediately
            Name = LocalName;
            Id = ChannelGuid;
            LogMask = LogCat.Allocation;

            // One generator per driver instance, used by Connect when types are drawn at random.
            _random = new Random();
        }

        #endregion

        #region methods

        /// <inheritDoc cref="IDriver.Initialize()" />
        #pragma warning disable S2325 
        #pragma warning disable CA1822
        public override DriverResult Initialize()
        #pragma warning restore CA1822
        #pragma warning restore S2325
        {
            Log.RfTrace("enter", LogCat.Global);

            // already initialized ?
            if (Initialized)
            {
                Log.OnCompAbortDbg("driver already initialized", Name, LogCat.Global);
                // A repeated call returns success without reading the configuration again.
                return new DriverResult();
            }

            // Loads the driver's XML configuration, so it must run before any GetConfigValue call
            // below.
            InitializeCommon("Soltano.Driver.Simulation.xml", MonitoringRefreshCycleDefault);

            // Zero selects numbered mode; DefaultConfig registers "1", so file mode applies when
            // that default is in effect.
            if (GetConfigValue<int>("ConfigByFile", 0) == 0)
            {
                _nodeCnt = GetConfigValue("NodeCnt", NodeCntDefault);

                _simulatedTypes = new Collection<string>();

                // Each nonzero flag appends its type. For example, with only 8400 and I550 set the
                // list is [8400, I550].
                if (GetConfigValue("Simulate8400", 0) != 0)
                {
                    _simulatedTypes.Add("8400");
                }
                if (GetConfigValue("Simulate9400", 0) != 0)
                {
                    _simulatedTypes.Add("9400");
                }
                if (GetConfigValue("SimulateI550", 0) != 0)
                {
                    _simulatedTypes.Add("I550");
                }
                if (GetConfigValue("SimulateI950", 0) != 0)
                {
                    _simulatedTypes.Add("I950");
                }
                // The fallback here is 0, although DefaultConfig registers "1" for this key.
                _typeByRandom = GetConfigValue("TypeByRandom", 0);

                // Numbered mode needs at least one type, because Connect divides by this count.
                // Returning here leaves Initialized false and ends the blacklist thread started above.
                if (_simulatedTypes.Count == 0)
                {
                    Log.OnCompAbortDbg("no device type selected to be simulated", 3722514438U /*SoltanoErrorCodes.DrvNoSimulationTypeSelected*/, LogCat.Global);
                    ShutdownBlacklist();
                    return new DriverResult(3722514438U /*SoltanoErrorCodes.DrvNoSimulationTypeSelected*/);
                }

                if (Log.NeopReleased)
                    foreach (var item in _simulatedTypes)
                    {
                        Log.Neop("simulate", item, LogCat.Global); // this is real info. for a possible new option
                    }
            }
            else
            {
                _configByFile = true;
                // Path and File are joined with a backslash added when missing, so "C:\sim" and
                // "x.csv" give "C:\sim\x.csv".
                var path = GetConfigValue<string>("Path", 0);
                if (!path.EndsWith(@"\"))
                {
                    path += @"\";
                }
                var filename = GetConfigValue<string>("File", 0);
                path += filename;
                try
                {
                    // Any failure while reading stops the blacklist thread before the exception is
                    // rethrown, so Initialized stays false.
                    _typesPerIds = ReadConfig(path);
                }
                catch
                {
                    ShutdownBlacklist();
                    throw;
                }
            }

            // Read in both modes; Connect forwards them to each link.
            _readDelayPerParameter = GetConfigValue("ReadDelayPerParam", ReadDelayPerParameterDefault);
            _readDelayPerAccess = GetConfigValue("ReadDelayPerAccess", ReadDelayPerAccessDefault);

            //Result=Ok--------------------------------------------------------
            Initialized = true;

            Log.RfTrace("leave", LogCat.Global);
            return new DriverResult();
        }

        /// <summary>
        /// Reads one mapping per line: lines starting with "//" are skipped, fields are split on
        /// ';', field 0 names the type and field 1 is the address. Lines with fewer than two fields
        /// are ignored.
        /// </summary>
        private Dictionary<string,string> ReadConfig(string path)
        {
            var result = new Dictionary<string, string>();
            // The file must exist and be readable. Otherwise StreamReader throws out of
            // Initialize, which ends the blacklist thread, and Initialized stays false.
            using (StreamReader sr = new StreamReader(path))
            {
                while(!sr.EndOfStream)
                {
                    var line=sr.ReadLine();
                    if (line != null && !line.StartsWith("//"))
                    {
                        var words = line.Split(new[] { ';' });
                        if (words.Length > 1)
                        {
                            // The first line for an address wins; later lines with the same
                            // address are logged as errors and skipped.
                            if (!result.ContainsKey(words[1]))
                            {
                                // Type text is tested in this order: "84", then "94", then "i5"
                                // and "i9" ignoring case. A line matching none adds nothing. For
                                // example, "I550;12" maps "12" to "i550", lowercase unlike the
                                // numbered-mode names.
                                if (words[0].Contains("84"))
                                {
                                    result.Add(words[1], "8400");
                                }
                                else if (words[0].Contains("94"))
                                {
                                    result.Add(words[1], "9400");
                                }
                                else if (words[0].ToLower().Contains("i5"))
                                {
                                    result.Add(words[1], "i550");
                                }
                                else if (words[0].ToLower().Contains("i9"))
                                {
                                    result.Add(words[1], "i950");
                                }
                            }
                            else
                            {
                                Log.OnCompError("duplicated address string", words[1], words[0], LogCat.Global);
                            }
                        }
                    }
                }
            }

            // Lists every address with its type when that log level is released.
            if (Log.NeopReleased)
            {
                foreach (var item in result.Keys)
                {
                    Log.Neop(item, result[item], LogCat.Global);
                }
            }

            return result;
        }

        /// <inheritDoc cref="IDriver.Scan(string)" />
        public override DrvScanResult Scan(string configData)
        {
            Log.RfTrace("enter", configData, LogCat.Scan);

            // already initialized ?
            if (!Initialized)
            {
                Log.OnCompAbortDbg("driver not initialized", Name, LanrovelErrorCodes.ErrNotInit, LogCat.Scan);
                return new DrvScanResult(LanrovelErrorCodes.ErrNotInit);
            }

            // Holds the node ids, not a count.
            var nodeCnt = new List<string>();
            if (!_configByFile)
            {
                // Ids are zero-padded to three digits, so a _nodeCnt of 3 yields "000", "001",
                // "002".
                for (var i = 0; i < _nodeCnt; i++)
                {
                    nodeCnt.Add($"{i:D3}");
                }
            }
            else
            {
                // Yields the file addresses in the dictionary's enumeration order.
                foreach (var id in _typesPerIds)
                {
                    nodeCnt.Add(id.Key);
                }
            }

            Log.On("leave", nodeCnt.Count, LogCat.Scan);
            return new DrvScanResult(nodeCnt);
        }

        /// <inheritDoc cref="IDriver.Connect(string,string)" />
        public override DriverResult Connect(string connection, string configData = "")
        {
            Log.RfTrace("enter", connection, ConnectionCnt, configData, LogCat.Global);

            // already initialized ?
            if (!Initialized)
            {
                Log.OnCompAbortDbg("driver not initialized", Name, connection, LanrovelErrorCodes.ErrNotInit, LogCat.Global);
                return new DriverResult(LanrovelErrorCodes.ErrNotInit);
            }

            // already connected ? -> ref cnt incremented
            if (IsConnectionInLinkManagement(connection))
            {
                // An existing link is reused and only its reference count grows; ConnectionCnt is
                // not changed.
                IncreaseConnectionsReferenceCnt(connection);
                Log.RfTrace("leave, already connected", connection, ConnectionCnt, LinkManagement[connection].ReferenceCnt, LogCat.Global);
                return new DriverResult();
            }

            string simulatedType;
            if (!_configByFile)
            {
                // Initialize already refuses an empty type list, so this check repeats that guard
                // at connect time.
                if (_simulatedTypes.Count == 0)
                {
                    Log.OnCompAbortDbg("no device type selected to be simulated", 3722514438U /*SoltanoErrorCodes.DrvNoSimulationTypeSelected*/, LogCat.Global);
                    return new DriverResult(3722514438U /*SoltanoErrorCodes.DrvNoSimulationTypeSelected*/);
                }

                var typeIndex = 0;
                if (_typeByRandom == 1)
                {
                    typeIndex = _random.Next(_simulatedTypes.Count);
                }
                else
                {
                    // The connection must be a decimal number such as a Scan id, or
                    // Convert.ToInt32 throws. For example, "005" with [8400, I550] gives 5 % 2 =
                    // 1, which selects I550.
                    typeIndex = Convert.ToInt32(connection) % _simulatedTypes.Count;
                    Log.RfNeop("simulate", connection, _simulatedTypes.Count, typeIndex); // this is real info. for a possible new option
                }
                simulatedType = _simulatedTypes[typeIndex];

                Log.RfNeop("simulate", connection, typeIndex, simulatedType); // this is real info. for a possible new option
            }
            else
            {
                // In file mode the connection must be one of the addresses read from the CSV with a
                // known type; any other address gets the error of a missing type.
                if (!_typesPerIds.TryGetValue(connection, out simulatedType))
                {
                    Log.OnCompAbortDbg("no device type for the address", connection, 3722514438U /*SoltanoErrorCodes.DrvNoSimulationTypeSelected*/, LogCat.Global);
                    return new DriverResult(3722514438U /*SoltanoErrorCodes.DrvNoSimulationTypeSelected*/);
                }
                Log.RfNeop("got type", connection, simulatedType, LogCat.Global); // this is real info. for a possible new option
            }

            // Per-link settings handed to LinkSimulation: the chosen type plus both read delays.
            var config = new Dictionary<string, string>
            {
                { "type", simulatedType },
                { "readDelayPerAccess", _readDelayPerAccess.ToString() },
                { "readDelayPerParameter", _readDelayPerParameter.ToString() },
            };

            // create and open link
            var link = new LinkSimulation(connection, config, this, Log);
            // The link is opened before it is registered; a failed open returns its result and
            // leaves LinkManagement and ConnectionCnt unchanged.
            var connectResult = link.Connect();

            // open failed ?
            if (connectResult.Failed)
            {
                Log.OnCompAbortDbg("connect failed", connection, connectResult.ErrorCode, LogCat.Global);
                return connectResult;
            }

            // This byte counter only tags the RfSync log lines so the entries around one lock can
            // be matched.
            LinkManagementLockCnt++;
            byte lockCnt = LinkManagementLockCnt;

            Log.RfSync("LinkManagement", LinkManagement.GetHashCode(), lockCnt);
            lock (LinkManagement)
            {
                Log.RfSync("LinkManagement", LinkManagement.GetHashCode(), lockCnt);

                // unexpected connected ?
                if (LinkManagement.ContainsKey(connection))
                {
                    Log.RfNeop("leave, already connected", connection, 0, LogCat.Global);
                    Log.RfSync("LinkManagement", LinkManagement.GetHashCode(), lockCnt);
                    return new DriverResult();
                }

                LinkManagement.Add(connection, link);
            }

            Log.RfSync("LinkManagement", LinkManagement.GetHashCode(), lockCnt);

            // Counts distinct connections only; repeated connects of one address are tracked by
            // the reference count instead.
            ConnectionCnt++;

            Log.RfTrace("leave", connection, ConnectionCnt, LogCat.Global);
            return new DriverResult();
        }

        /// <inheritDoc cref="DriverCommon.Binaries()" />
        protected override void Binaries()
        {
            // Writes the versions of this assembly and its three Soltano dependencies to the
            // driver log when enabled, and always adds them to the log header binary list.
            if (Log.OnReleased)
            {
                Log.On(SoltanoDriverSimulationInfo.Version(), LogMask);
                Log.On(Soltano.Driver.Common.SoltanoDriverCommonInfo.Version(), LogMask);
                Log.On(Soltano.Driver.Contracts.SoltanoDriverContractsInfo.Version(), LogMask);
                Log.On(SoltanoErrorCodesInfo.Version(), LogMask);
            }

            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverSimulationInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, Soltano.Driver.Common.SoltanoDriverCommonInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, Soltano.Driver.Contracts.SoltanoDriverContractsInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, Soltano.ErrorCodes.SoltanoErrorCodesInfo.Version());

            // Logger binary versions are added only when the driver has its own log file.
            if (SeparateDriverLogCreated)
            {
                LogLoggerBinaryVersions();
            }
        }

        /// <inheritDoc cref="DriverCommon.DefaultConfig()" />
        protected override void DefaultConfig()
        {
            // communication timeouts
            InsertDefaultConfigItem("TxTimeout", "1000");
            // Default entries apply when the configuration lacks a key; the read-delay entries
            // reuse the class constants so both places agree.
            InsertDefaultConfigItem("RxTimeout", "1000");
            InsertDefaultConfigItem("RxTimeoutGCI", "10000");
            InsertDefaultConfigItem("DisconnectTimeout", "5000");
            InsertDefaultConfigItem("MonitoringRefreshCycle", "100");
            InsertDefaultConfigItem("ReadDelayPerAccess", ReadDelayPerAccessDefault.ToString());
            InsertDefaultConfigItem("ReadDelayPerParam", ReadDelayPerParameterDefault.ToString());

            // driver specific
            InsertDefaultConfigItem("ConfigByFile", "1");
            InsertDefaultConfigItem("Path", @"c:\ProgramData\LCommunication\Communication\SOLTANO\");
            InsertDefaultConfigItem("File", "SoltanoSimulationConfig.csv");
            // Registers 30 nodes, while NodeCntDefault (10) is only the fallback when
            // GetConfigValue finds no value.
            InsertDefaultConfigItem("NodeCnt", "30");
            InsertDefaultConfigItem("Simulate8400", "1");
            InsertDefaultConfigItem("Simulate9400", "1");
            InsertDefaultConfigItem("SimulateI550", "1");
            InsertDefaultConfigItem("SimulateI950", "1");
            InsertDefaultConfigItem("TypeByRandom", "1");
        }

        #endregion
    }

    /// <summary>SOLTANO Simulation driver version</summary>
    public static class SoltanoDriverSimulationInfo
    {
        /// <summary>determine this simulation driver's object version</summary>
        /// <returns>simulation driver version string, &lt;path&gt; - &lt;Assembly.Version.ToString()&gt;</returns>
        public static string Version()
        {
            var thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            return (thisAssembly.GetName().CodeBase.Remove(0, 8) + " - " + thisAssembly.GetName().Version);
        }
    }
}
