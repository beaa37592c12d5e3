/*
 * Hosts a single service object on a local named pipe, forwarding each incoming call to an
 * injected worker and logging around it. OnStart builds the ServiceHost, reads the message buffer
 * size from an XML file under ProgramData, and opens endpoints for two service contracts plus
 * metadata exchange. OnStop closes the host, after which OnStart can run again. The buffer size
 * set at start is also kept as a fill limit and handed to the worker on read and monitoring-update
 * calls. GetMessageSize measures an object's binary-serialized size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;

namespace Soltano.Service.Wcf
{
    using Worker = Soltano.Logger.Contracts.Worker;

    /// <summary>
    /// Single mode is required because the ServiceHost is built from an existing instance (this).
    /// WCF rejects a singleton instance under any other mode, and every client call shares this
    /// object's fields.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SoltanoServerWcf : ISoltanoServiceInterface
    {
        private readonly Logging _log;

        /// <summary>
        /// Category mask for lifecycle and configuration log entries; the per-operation wrappers
        /// log under their own operation categories instead.
        /// </summary>
        private const LogCat LogMask =
            LogCat.WFC
           ;


        /// <summary>
        /// Assigned in OnStart before the host opens and passed to the worker on reads and
        /// monitoring updates. It is zero until OnStart has run.
        /// </summary>
        private int _bindingBufferFillLimit;
        private int _bindingBufferSize;
        /// <summary>
        /// Receives every forwarded service call; it is set once in the constructor.
        /// </summary>
        private readonly ISoltanoServerWorker _worker;
        /// <summary>
        /// Null before OnStart and after OnStop, so a non-null value means the host is currently
        /// started.
        /// </summary>
        private ServiceHost _host;

        /// <summary>
        /// Only stores the worker and hooks logging; no WCF objects exist until OnStart.
        /// </summary>
        public SoltanoServerWcf(ISoltanoServerWorker worker, Logging log)
        {
            _log = log;
            _log.Neop("start WCF server", LogMask);

            // handle UnhandledExceptions
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // ExceptionObject is typed as object, so the as-cast yields null when a
                // non-Exception was thrown.
                _log.Catch("continue", "Unhandled exception!", args.ExceptionObject as Exception, LogMask);
            };

            _worker = worker;

            _log.S("leave", LogMask);
        }

        public void OnStart(string port)
        {
            // A non-null host means OnStart already ran without OnStop in between; this is
            // reported through Abort before the host is replaced.
            if (_host != null)
            {
                _log.Abort("duplicated call", LogMask);
            }
            _log.S("enter", LogMask);

            _log.On("create WCF ServiceHost", $"net.pipe://localhost/SOLTANOService", LogMask);

            // The base address is fixed, so only one such host can listen per machine under this
            // pipe name.
            _host = new ServiceHost(
                          this,
                            new Uri("net.pipe://localhost/SOLTANOService")
                         );

            // Added with default settings; together with the mex endpoint below it lets tools
            // fetch the service description over the pipe.
            var smb = new ServiceMetadataBehavior();
            _host.Description.Behaviors.Add(smb);

            // Falls back to 65535 bytes whenever the config file is absent, unreadable or
            // malformed.
            var bufferSize = ReadBindingBufferSizeFromConfig(65535);
            // Set before Open so that no call can reach a worker method while the limit is still
            // zero.
            _bindingBufferFillLimit = bufferSize;           

            _log.LogHeaderBindingBufferSize(bufferSize);
            // Both limits get the same value, which buffered transfer requires. A reply larger
            // than this size cannot be sent, which is why the worker also receives the limit.
            var binding = new NetNamedPipeBinding
            {
                MaxBufferSize = bufferSize,
                MaxReceivedMessageSize = bufferSize,
                Name = "SOLTANOServiceNamedPipe"
            };

            // Both contracts share one binding object and address, so they get identical size
            // limits.
            _host.AddServiceEndpoint(typeof(ISoltanoService), binding, $"net.pipe://localhost/SOLTANOService");
            _host.AddServiceEndpoint(typeof(ISoltanoServiceDebug), binding, $"net.pipe://localhost/SOLTANOService");
            // The metadata endpoint uses its own binding and is not affected by the configured
            // buffer size.
            _host.AddServiceEndpoint(typeof(IMetadataExchange),
                MetadataExchangeBindings.CreateMexNamedPipeBinding(),
                "net.pipe://localhost/SOLTANOService/mex");

            _log.On("NetNamedPipeBinding ready", binding.Name, $"net.pipe://localhost/SOLTANOService", bufferSize, LogMask, LogCat.Config); 

            // From here on clients can connect, so all fields used by the operations must already
            // be set.
            _host.Open();
            _log.S("leave, WCF started", bufferSize, _bindingBufferFillLimit, LogMask);
        }

        /// <summary>
        /// OnStart must have run first, because _host is used without a null check.
        /// </summary>
        public void OnStop()
        {
            _log?.S("enter", LogMask);

            _host.Close();
            // Clearing the field lets a later OnStart pass its duplicate-call check.
            _host = null;

            _log?.S("leave, WCF stopped", LogMask);
        }

        // try to read size from config file
        // - if some error detected -> return default value    
        private int ReadBindingBufferSizeFromConfig(int defaultBufferSize)
        {
            // If ProgramData is not set, the null concatenates as empty and the path starts with a
            // backslash.
            var path = Environment.GetEnvironmentVariable("ProgramData") + "\\LCommunication\\Communication\\Soltano\\Soltano.Service.xml";

            // get config XML reader
            XmlReader xmlConfig;
            // Errors while opening the file end the read with the default; security errors are
            // logged separately from all other exceptions.
            try
            {
                xmlConfig = XmlReader.Create(path);
            }
            catch (SecurityException e)
            {
                _log.Catch("no permission", path, e.ToString(), 0xdda2150f, LogMask, LogCat.Config);
                _log.Error("config read failed, use default", defaultBufferSize);
                return defaultBufferSize;
            }
            catch (Exception e)
            {
                _log.Catch("any Exception", e.HResult, path, e.ToString(), 0xdda215ff, LogMask, LogCat.Config);
                _log.Error("config read failed, use default", defaultBufferSize);
                return defaultBufferSize;
            }

            // search in config for size
            try
            {
                // MoveToContent skips the declaration, comments and whitespace to the first
                // content node, so the loop below starts at the root element. A malformed prolog
                // throws XmlException here.
                xmlConfig.MoveToContent();
            }
            catch (XmlException e)
            {
                _log.Catch("invalid XML", path, e.ToString(), 0xdda21510, LogMask, LogCat.Config);
                _log.Error("config read failed, use default", defaultBufferSize);
                return defaultBufferSize;
            }
            catch (Exception e)
            {
                _log.Catch("any Exception", e.HResult, path, e.ToString(), 0xdda215ff, LogMask, LogCat.Config);
                _log.Error("config read failed, use default", defaultBufferSize);
                return defaultBufferSize;
            }

            // Starting from the default means a well-formed file with no Config element or no
            // MaxReceiveSize attribute still returns the default.
            var size = defaultBufferSize;

            try
            {
                // Every element in the document is visited, the root too. If several Config
                // elements carry MaxReceiveSize, the last one read wins.
                do
                {
                    if (xmlConfig.NodeType == XmlNodeType.Element)
                    {
                        if (xmlConfig.Name == "Config")
                        {
                            // This moves the reader onto the element's attributes. The following
                            // Read() then continues with the node after the element start, so
                            // child elements are still visited.
                            while (xmlConfig.MoveToNextAttribute())
                            {
                                if (xmlConfig.Name == "MaxReceiveSize")
                                {
                                    // Parsed with the invariant culture, so "131072" gives 131072
                                    // on any locale. Non-numeric text or a value outside the int
                                    // range throws and lands in the generic catch below. "0" or a
                                    // negative number is returned unchanged.
                                    size = Convert.ToInt32(xmlConfig.Value, CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }
                } while (xmlConfig.Read());
            }
            catch (XmlException e)
            {
                // A parse error later in the document discards any size already found and returns
                // the default, even if a valid MaxReceiveSize came before it.
                _log.Catch("invalid XML", path, e.ToString(), 0xdda21510, LogMask, LogCat.Config);
                _log.Error("config read failed, use default", defaultBufferSize);
                return defaultBufferSize;
            }
            catch (Exception e)
            {
                _log.Catch("ABORT", "any Exception", e.HResult, path, e.ToString(), 0xdda215ff, LogMask, LogCat.Config);
                _log.Error("config read failed, use default", defaultBufferSize);
                return defaultBufferSize;
            }

            return size;
        }

        /// <summary>
        /// Returns the byte count of the object written with DataContractSerializer through a
        /// binary XML writer, the binary encoding that named-pipe bindings use by default. It
        /// covers only the serialized object, not a full message. For null data a serializer for
        /// object is used, which writes an empty nil element.
        /// </summary>
        public long GetMessageSize(object data)
        {
            var stream = new MemoryStream();
            var serializer = new DataContractSerializer(data?.GetType() ?? typeof(object));
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
            {
                serializer.WriteObject(writer, data);
                writer.Flush();
                // The length is read after Flush and inside the using block, so bytes still
                // buffered in the writer are included.
                return stream.Length;
            }
        }

        /// <summary>
        /// Every operation below follows the same shape: log entry with the request's client
        /// identifier or handle, forward to the worker, log the result's error code, and return the
        /// worker's result. Each one reads request fields and res.Error directly, so a null request
        /// or worker result fails here.
        /// </summary>
        public HandleResult RegisterClient(RegisterClientRequest request)
        {
            _log.Neop("enter", request.ClientId, WCFO.RegClient, Worker.RegClient);

            var res = _worker.RegisterClient(request);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.RegClient, Worker.RegClient);
            return res;
        }

        public ServerResult UnregisterClient(UnregisterClientRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.UnregClient, Worker.UnregClient);

            // Client-initiated unregistration always passes pingCall: true to the worker.
            var res = _worker.UnregisterClient(request, pingCall: true);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.UnregClient, Worker.UnregClient);
            return res;
        }

        public ServerResult ClientLifetime(ClientLifetimeRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.ClientPing, Worker.ClientPing);

            var res = _worker.ClientLifetime(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.ClientPing, Worker.ClientPing);
            return res;
        }

        public AvailableDriversResult GetAvailableDrivers(GetAvailableDriversRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.GetDrivers, Worker.GetDrivers);

            var res = _worker.GetAvailableDrivers(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.GetDrivers, Worker.GetDrivers);
            return res;
        }

        public HandleResult OpenChannel(OpenChannelRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.OpenChannel, Worker.OpenChannel);

            var res = _worker.OpenChannel(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.EnumInterface, Worker.EnumInterface);
            return res;
        }

        public ServerResult CloseChannel(CloseChannelRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.CloseChannel, Worker.CloseChannel);

            var res = _worker.CloseChannel(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.EnumInterface, Worker.EnumInterface);
            return res;
        }

        public ScanResult Scan(ScanRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Scan, Worker.Scan);

            var res = _worker.Scan(request);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.Scan, Worker.Scan);
            return res;
        }

        /// <summary>
        /// Logged under the same categories as Scan, so the two calls cannot be told apart by
        /// category in the log.
        /// </summary>
        public ScanResultExtended ScanExtended(ScanRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Scan, Worker.Scan);

            var res = _worker.ScanExtended(request);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.Scan, Worker.Scan);
            return res;
        }

        public ServerResult ConfigureDevice(ConfigureDeviceRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Setting, Worker.Ssettings);

            var res = _worker.ConfigureDevice(request);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.Setting, Worker.Ssettings);
            return res;
        }

        public HandleResult OpenConnection(OpenConnectionRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Connection, Worker.Connection);

            var res = _worker.OpenConnection(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.Connection, Worker.Connection);
            return res;
        }

        public OpenConnectionsResult OpenConnections(OpenConnectionsRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.Connection, Worker.Connection);
            var res = _worker.OpenConnections(request);
            _log.Neop("leave", res.Error.ErrorCode, WCFO.Connection, Worker.Connection);
            return res;
        }

        public ServerResult CloseConnection(CloseConnectionRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.CloseConnection, Worker.CloseConnection);

            var res = _worker.CloseConnection(request);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.CloseConnection, Worker.CloseConnection);
            return res;
        }

        public CloseConnectionsResult CloseConnections(CloseConnectionRequests request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.CloseConnection, Worker.CloseConnection);

            var res = _worker.CloseConnections(request);

            _log.Neop("leave", res.Error.ErrorCode, WCFO.CloseConnection, Worker.CloseConnection);
            return res;
        }

        public ReadParameterResult ReadParameter(ReadParameterRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Read, Worker.Read);

            var res = _worker.ReadParameter(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.Read, Worker.Read);
            return res;
        }

        public ReadParametersResult ReadParameters(ReadParametersRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Read, Worker.Read);

            // The fill limit set in OnStart goes to the worker with the request;
            // ReadParametersOverrunData below passes the same value.
            var res = _worker.ReadParameters(request, _bindingBufferFillLimit);

            // The leave entry here also records res.Success alongside the error code.
            _log.S("leave", res.Error.ErrorCode, res.Success, WCFO.Read, Worker.Read);
            return res;
        }

        public ReadParametersResult ReadParametersOverrunData(ReadParametersOverrunDataRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Read, Worker.Read);

            var res = _worker.ReadParametersOverrunData(request, _bindingBufferFillLimit);

            _log.S("leave", res.Error.ErrorCode, WCFO.Read, Worker.Read);
            return res;
        }

        public WriteParameterResult WriteParameter(WriteParameterRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Write, Worker.Write);

            var res = _worker.WriteParameter(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.Write, Worker.Write);
            return res;
        }

        public WriteParametersResult WriteParameters(WriteParametersRequest request)
        {
            _log.S("enter", request.HandleClient, WCFO.Write, Worker.Write);

            var res = _worker.WriteParameters(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.Write, Worker.Write);
            return res;
        }

        public HandleResult CreateMonitoringGroup(CreateMonitoringGroupRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonGroupCreate, Worker.MonGroupCreate);

            var res = _worker.CreateMonitoringGroup(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonGroupCreate, Worker.MonGroupCreate);
            return res;
        }

        public ServerResult CloseMonitoringGroup(CloseMonitoringGroupRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonGroupClose, Worker.MonGroupClose);

            var res = _worker.CloseMonitoringGroup(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonGroupClose, Worker.MonGroupClose);
            return res;
        }

        public HandleResult AddMonitoringParameter(AddMonitoringParameterRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonAdd, Worker.MonAdd);

            var res = _worker.AddMonitoringParameter(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonAdd, Worker.MonAdd);
            return res;
        }

        public AddMonitoringParametersResult AddMonitoringParameters(AddMonitoringParametersRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonAdd, Worker.MonAdd);

            var res = _worker.AddMonitoringParameters(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonAdd, Worker.MonAdd);
            return res;
        }

        public ServerResult RemoveMonitoringParameter(RemoveMonitoringParameterRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonRemove, Worker.MonRemove);

            var res = _worker.RemoveMonitoringParameter(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonRemove, Worker.MonRemove);
            return res;
        }

        public RemoveMonitoringParametersResult RemoveMonitoringParameters(RemoveMonitoringParametersRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonRemove, Worker.MonRemove);

            var res = _worker.RemoveMonitoringParameters(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonRemove, Worker.MonRemove);
            return res;
        }

        /// <summary>
        /// Uses the worker's with-overrun call but passes on only MonitoringResults in a new
        /// MonitoringResult. No other part of the worker result is copied into the reply here,
        /// including the error that was logged.
        /// </summary>
        public MonitoringResult GetMonitoringUpdates(GetMonitoringUpdatesRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonUpds, Worker.MonUpds);

            var res = _worker.GetMonitoringUpdatesWithOverrun(request, _bindingBufferFillLimit);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonUpds, Worker.MonUpds);
            return new MonitoringResult(res.MonitoringResults);
        }

        /// <summary>
        /// Like GetMonitoringUpdates, this returns only the MonitoringResults list from the worker
        /// result.
        /// </summary>
        public MonitoringResult GetMonitoringUpdatesOverrunData(GetMonitoringUpdatesOverrunDataRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonUpds, Worker.MonUpds);

            var res = _worker.GetMonitoringUpdatesOverrunData(request, _bindingBufferFillLimit);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonUpds, Worker.MonUpds);
            return new MonitoringResult(res.MonitoringResults);
        }

        /// <summary>
        /// Shares its worker call with GetMonitoringUpdates but returns the worker result whole
        /// instead of rewrapping it.
        /// </summary>
        public MonitoringResultWithOverrun GetMonitoringUpdatesWithOverrun(GetMonitoringUpdatesRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonUpds, Worker.MonUpds);

            var res = _worker.GetMonitoringUpdatesWithOverrun(request, _bindingBufferFillLimit);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonUpds, Worker.MonUpds);
            return res;
        }

        /// <summary>
        /// Calls the same worker method name as GetMonitoringUpdatesOverrunData, with a different
        /// request type, and returns the full result rather than a rewrapped one.
        /// </summary>
        public MonitoringResultWithOverrun GetMonitoringUpdatesOverrunDataWithOverrun(GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonUpds, Worker.MonUpds);

            var res = _worker.GetMonitoringUpdatesOverrunData(request, _bindingBufferFillLimit);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonUpds, Worker.MonUpds);
            return res;
        }

        public MonitoringGroupStateResult GetMonitoringGroupState(GetMonitoringGroupStateRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonGetState, Worker.MonGetState);

            var res = _worker.GetMonitoringGroupState(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonGetState, Worker.MonGetState);
            return res;
        }

        public ServerResult SetMonitoringGroupState(SetMonitoringGroupStateRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonSetState, Worker.MonSetState);

            var res = _worker.SetMonitoringGroupState(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonSetState, Worker.MonSetState);
            return res;
        }

        /// <summary>
        /// The getter logs under the same refresh-rate categories as the setter below.
        /// </summary>
        public MonitoringGroupRefreshTimeResult GetMonitoringGroupRefreshTime(GetMonitoringGroupRefreshTimeRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonSetRefreshRate, Worker.MonSetRefreshRate);

            var res = _worker.GetMonitoringGroupRefreshTime(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonSetRefreshRate, Worker.MonSetRefreshRate);
            return res;
        }

        public ServerResult SetMonitoringGroupRefreshTime(SetMonitoringGroupRefreshTimeRequest request)
        {
            _log.Neop("enter", request.HandleClient, WCFO.MonSetRefreshRate, Worker.MonSetRefreshRate);

            var res = _worker.SetMonitoringGroupRefreshTime(request);

            _log.S("leave", res.Error.ErrorCode, WCFO.MonSetRefreshRate, Worker.MonSetRefreshRate);
            return res;
        }

        /// <summary>
        /// These listing and client-info calls forward to the worker without entry or exit logging,
        /// unlike the operations above.
        /// </summary>
        public void ListDrivers()
        {
            _worker.ListDrivers();
        }

        public void ListClients()
        {
            _worker.ListClients();
        }

        /// <summary>
        /// Returns the worker's sequence directly, so callers see whatever the worker exposes at
        /// the time of enumeration.
        /// </summary>
        public IEnumerable<string> RegisteredClients
        {
            get { return _worker.RegisteredClients; }
        }

        public void ListChannels()
        {
            _worker.ListChannels();
        }

        public void ListConnections()
        {
            _worker.ListConnections();
        }

        public void ListMonitoringGroups()
        {
            _worker.ListMonitoringGroups();
        }

        public void ListParametersInMonitoringGroup(ListParametersInMonitoringGroupRequest request)
        {
            _worker.ListParametersInMonitoringGroup(request);
        }

        /// <summary>
        /// The only operation that does not involve the worker; the client's text goes straight
        /// into this server's log under the WCF mask.
        /// </summary>
        public void ClientLog(ClientLogRequest request)
        {
            _log.Client(request.Txt, LogMask);
        }

        public void SetClientInfo(SetClientInfoRequest request)
        {
            _worker.SetClientInfo(request);
        }

        /// <summary>
        /// Forwarded without logging and with no return value, so nothing about the outcome reaches
        /// the caller through this method.
        /// </summary>
        public void DeleteClientInfo(DeleteClientInfoRequest request)
        {
            _worker.DeleteClientInfo(request);
        }
    }
}
