/*
 * Opens and tracks one OPC UA client session to a controller, addressed by an IP taken from a
 * connection id. The constructor picks an endpoint through EndpointUrl and hooks certificate
 * validation only while it connects. It retries the connect once if the user trusted the server
 * certificate, then records either an OpcUaError or the first purpose served plus the server's
 * byte string limit. SetCheckPurpose and Reset then let one session serve device access and
 * several Ecat connection ids, while the keep-alive handler turns connection loss and recovery
 * into events. BrowseEngineeringInterfaceModel must run before the PM, ETC and FS node ids hold
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Lanrovel.OpcUaClient.Errors;
using Opc.Ua;
using Opc.Ua.Client;
using Softing.Opc.Ua.Client;
using Lanrovel.OpcUaClient.Contracts;

namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
    //======================================================================
    // General
    //======================================================================
    public class ControllerSession : IDisposable
    {
        #region Props.
        /// <summary>
        /// Stays null when the IP lookup, endpoint discovery or session creation throws; Error is
        /// then set and the constructor returns early, so members that dereference Session assume a
        /// construction that succeeded.
        /// </summary>
        public ClientSession Session { get; }
        /// <summary>
        /// IP extracted from the connection id, assigned just before the session is created, so it
        /// stays null if the IP lookup or endpoint discovery throws.
        /// </summary>
        public string SessionIp { get; }
        /// <summary>
        /// Set true only at the end of a construction that finished without error; nothing in this
        /// class changes it later, so it does not follow keep-alive losses, which KeepAliveState
        /// tracks instead.
        /// </summary>
        public bool Connected { get; }

        /// <summary>
        /// Fired when the keep alive detects that a lost connection
        /// has been restored.
        /// </summary>
        public event EventHandler<EventArgs> ConnectionLost;

        /// <summary>
        /// Fired when the keep alive detects a lost connection.
        /// </summary>
        public event EventHandler<EventArgs> SignalConnectionLost;

        /// <summary>
        /// Kept so the certificate handler can reach the trusted issuer and rejected certificate
        /// stores, and so the finally block can detach that handler from the application's
        /// certificate validator.
        /// </summary>
        private readonly UaApplication application;

        /// <summary>
        /// Border for KeepAlive and alarm message via signalling
        /// </summary>
        public bool KeepAliveState { get; private set; }

        /// <summary>
        /// This Session instance handles device access
        /// </summary>
        public bool DeviceInit { get; private set; }

        /// <summary>
        /// This session instance handles EC-Topology access with regard to Ip-address.
        /// Separated from device access.
        /// </summary>
        public bool EcatInit { get; private set; }
        /// <summary>
        /// Connection ids this session currently serves for the Ecat purpose; the constructor and
        /// SetCheckPurpose add to it, and Reset removes from it and recomputes EcatInit. Example:
        /// with ids "A" and "B" added, Reset on "A" leaves ["B"] and EcatInit stays true.
        /// </summary>
        public IList<string> EcatAddresses { get; set; }

        /// <summary>
        /// Filled once by the constructor through GetMaxByteStringLength, which falls back to 8000
        /// when the read fails or cannot be converted; it stays 0 when construction ends with an
        /// error.
        /// </summary>
        public uint MaxByteStringLength { get; set; }
        //----------------------------------------------------------------------
        // Error-Props
        //----------------------------------------------------------------------
        private ILog Logger { get; }

        /// <summary>
        /// The error of this session.
        /// </summary>
        internal OpcUaError Error { get; }
        #endregion

        #region NodeIDs of PM
        /// <summary>
        /// The Pm1 node ids stay null until BrowseEngineeringInterfaceModel finds the matching
        /// browse names under Objects/EngineeringItf/PM/PM1; each one is only overwritten when
        /// found, so a later browse that misses a node keeps the earlier value.
        /// </summary>
        public NodeId Pm1Root { get; private set; }
        public NodeId Pm1MethodConnect { get; private set; }
        public NodeId Pm1MethodDisconnect { get; private set; }
        public NodeId Pm1DeviceState { get; private set; }
        public NodeId Pm1ParameterRoot { get; private set; }
        public NodeId Pm1ParameterMethodAddPariNode { get; private set; }
        public NodeId Pm1ParameterMethodAddPariNodes { get; private set; }
        public NodeId Pm1ParameterMethodDeleteAllPariNodes { get; private set; }
        public NodeId Pm1ParameterMethodDeletePariNode { get; private set; }
        public NodeId Pm1ParameterMethodDeletePariNodes { get; private set; }
        #endregion

        #region NodeIDs for ETC
        /// <summary>
        /// Filled the same way from Objects/EngineeringItf/ETC/ETC1 and its Parameter child;
        /// ScanBus exists only on this side.
        /// </summary>
        public NodeId Etc1Root { get; private set; }
        public NodeId Etc1MethodConnect { get; private set; }
        public NodeId Etc1MethodDisconnect { get; private set; }
        public NodeId Etc1MethodScanBus { get; private set; }
        public NodeId Etc1DeviceState { get; private set; }
        public NodeId Etc1ParameterRoot { get; private set; }
        public NodeId Etc1ParameterMethodAddPariNode { get; private set; }
        public NodeId Etc1ParameterMethodAddPariNodes { get; private set; }
        public NodeId Etc1ParameterMethodDeleteAllPariNodes { get; private set; }
        public NodeId Etc1ParameterMethodDeletePariNode { get; private set; }
        public NodeId Etc1ParameterMethodDeletePariNodes { get; private set; }
        #endregion

        #region NodeLists for ETC-Folder
        /// <summary>
        /// Set from the FS child of EngineeringItf; unlike PM and ETC, that node is not browsed
        /// further.
        /// </summary>
        public NodeId FsRoot { get; private set; }
        #endregion

        #region Ctors.
        //----------------------------------------------------------------------
        // Ctor
        //----------------------------------------------------------------------
        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="purpose"></param>
        /// <param name="application"></param>
        /// <param name="deviceConnectionId"></param>
        /// <param name="userIdentity"></param>
        /// <param name="logger"></param>
        /// <param name="onCertificateValidating"></param>
        //--------------------------------------------------------------------
        public ControllerSession(SessionPurpose purpose,
            UaApplication application,
            string deviceConnectionId,
            UserIdentity userIdentity,
            ILog logger, Action<CertificateValidatingArgs> onCertificateValidating)
        {
            // Stored before anything can fail, so the certificate handler invoked during
            // connecting and the finally block both have what they need.
            this.application = application;
            this.onCertificateValidating = onCertificateValidating;
            // A null Error after the connect attempts means success; every failure path below
            // replaces it, and only a null Error lets the constructor reach the purpose setup.
            Error = null;
            try
            {
                EcatAddresses = new List<string>();
                Logger = logger;
                this.Logger?.InfoFormat($"New ControllerSession: Purpose: {purpose} - Connection ID: {deviceConnectionId}");
                try
                {

                    var ip = ConnectionIdHandler.GetSessionIp(deviceConnectionId);
                    // When discovery finds nothing usable, EndpointUrl returns an empty Url with
                    // no security; any exception thrown from here on is caught below and turned
                    // into Error.
                    var endpoint = EndpointUrl(application, ip);
                    // The handler is attached only when a secured endpoint was chosen, so
                    // onCertificateValidating is consulted only then; the finally block detaches
                    // it again, limiting it to validations raised while this constructor runs.
                    if (endpoint.SecurityPolicy != SecurityPolicy.None)
                    {
                        application.Configuration.CertificateValidator.CertificateValidation += CertificateValidator_CertificateValidation;
                    }
                    SessionIp = ip;
                    Session = application.CreateSession(endpoint.Url, endpoint.SecurityMode, endpoint.SecurityPolicy, MessageEncoding.Binary, userIdentity);

                    // Name is the application URI, a colon and
                    // ControllerEngineeringInterface.SessionNameVersion.
                    Session.SessionName = application.Configuration.ApplicationUri + ":" + ControllerEngineeringInterface.SessionNameVersion;
                    Session.Connect(false, true);
                    // Keep-alive starts in the healthy state, so the first bad status raises
                    // SignalConnectionLost and a first good one raises nothing.
                    KeepAliveState = true;
                    Session.KeepAliveInterval = 2500;

                    // Subscribed only after Connect returned, so a failing first attempt leaves no
                    // handler attached.
                    Session.KeepAlive += Session_KeepAlive;
                    Logger?.InfoFormat($"4 - Session name: " + Session.SessionName);
                }
                catch (ServiceResultException exception)
                {
                    // ServiceResultException carries the status code that GetError classifies by.
                    this.Error = GetError(exception);
                    this.Connected = false;
                }
                catch (Exception exception)
                {
                    // Other exceptions may wrap a ServiceResultException; its code is used when
                    // present, otherwise the message is wrapped with BadNoCommunication, which
                    // GetError files under ControllerContact.
                    var ex = exception.InnerException as ServiceResultException;
                    if (ex != null)
                    {
                        this.Error = GetError(ex);
                        this.Connected = false;
                    }
                    else
                    {
                        this.Error = GetError(new ServiceResultException(StatusCodes.BadNoCommunication, exception.Message));
                        this.Connected = false;
                    }
                }

                // A single retry happens only when the first attempt failed, a session object
                // exists, and the certificate handler saw the user trust the server certificate,
                // which sets retrySessionConnect.
                if (Error != null && Session != null && this.retrySessionConnect)
                {
                    try
                    {
                        // Cleared first so a successful retry leaves Error null and the
                        // constructor goes on to the purpose setup.
                        Error = null;
                        // The retry reconnects the session object from the first attempt instead
                        // of creating a new one.
                        Session.Connect(false, true);
                        Session.KeepAliveInterval = 2500;
                        Session.KeepAlive += Session_KeepAlive;
                        Logger?.InfoFormat($"4a - Session name (retry): " + Session.SessionName);
                    }
                    catch (ServiceResultException exception)
                    {
                        this.Error = GetError(exception);
                        this.Connected = false;
                    }
                    catch (Exception exception)
                    {
                        var ex = exception.InnerException as ServiceResultException;
                        if (ex != null)
                        {
                            this.Error = GetError(ex);
                            this.Connected = false;
                        }
                        else
                        {
                            this.Error = GetError(new ServiceResultException(StatusCodes.BadNoCommunication, exception.Message));
                            this.Connected = false;
                        }
                    }
                }

                // On any remaining error the constructor stops here: DeviceInit, EcatInit and
                // Connected stay false, EcatAddresses stays empty and MaxByteStringLength stays 0;
                // the finally block still runs.
                if (Error != null) return;
                // The first purpose claims the session; other purposes join later through
                // SetCheckPurpose. Example: constructed for Ecat with id "A" gives EcatAddresses
                // ["A"] and EcatInit true while DeviceInit stays false.
                switch (purpose)
                {
                    case SessionPurpose.Device:
                        DeviceInit = true;
                        break;
                    case SessionPurpose.Ecat:
                        // The full connection id is stored, and SetCheckPurpose and Reset later
                        // match Ecat ids against exactly these entries.
                        EcatAddresses.Add(deviceConnectionId);
                        EcatInit = true;
                        break;
                }
                // Read only after a good connect, because it issues a server read on Session.
                MaxByteStringLength = GetMaxByteStringLength();
                Connected = true;
            }
            finally
            {
                // Runs on success, early return and exceptions alike, so the retry flag and the
                // validation handler never outlive this constructor.
                retrySessionConnect = false;
                application.Configuration.CertificateValidator.CertificateValidation -= CertificateValidator_CertificateValidation;
            }

        }
        /// <summary>
        /// Probes port 48010 first and then 4840, returning the Url, ProductUri and security
        /// settings of the first usable endpoint; a null application or no usable endpoint gives an
        /// Url of string.Empty with SecurityPolicy and SecurityMode None.
        /// </summary>
        public static Endpoint EndpointUrl(UaApplication application, string serverIp)
        {
            Endpoint endpoint = new Endpoint();
            endpoint.Url = string.Empty;
            endpoint.SecurityPolicy = SecurityPolicy.None;
            endpoint.SecurityMode = MessageSecurityMode.None;
            endpoint.ProductUri = string.Empty;
            if (application == null) return endpoint;
            try
            {
                // A null or empty endpoint list, or any exception while querying it, falls through
                // to the 4840 attempt.
                var endpList = application.GetEndpoints($"opc.tcp://{serverIp}:{48010}");
                if(endpList != null && endpList.Any())
                {
                    // Only descriptions with a non-empty ProductUri count, and the chosen one's
                    // ProductUri is copied into the result.
                    var temp = endpList.Where(ePDesc => !string.IsNullOrEmpty(ePDesc.ProductUri));
                    try
                    {
                        // Single requires exactly one unsecured description, matched by the
                        // display name of the None policy; zero or several matches throw and send
                        // the search to SignAndEncrypt with Basic256Sha256. Example: with one None
                        // and one Basic256Sha256 SignAndEncrypt description, the unsecured
                        // endpoint is returned.
                        var ePDesc = temp.Single(ne => ne.SecurityPolicy == SecurityPolicies.GetDisplayName(SecurityPolicies.None));
                        endpoint.Url = $"opc.tcp://{serverIp}:{48010}";
                        endpoint.ProductUri = ePDesc.ProductUri;
                        return endpoint;
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // Again exactly one match is required; if this also fails the method
                            // returns the empty endpoint at once without trying port 4840, so 4840
                            // is reached only when port 48010 yields no endpoints or throws.
                            var ePDesc = temp.Single(se => se.SecurityMode == MessageSecurityMode.SignAndEncrypt && se.SecurityPolicy == SecurityPolicies.GetDisplayName(SecurityPolicies.Basic256Sha256));
                            endpoint.Url = $"opc.tcp://{serverIp}:{48010}";
                            endpoint.ProductUri = ePDesc.ProductUri;
                            endpoint.SecurityMode = MessageSecurityMode.SignAndEncrypt;
                            endpoint.SecurityPolicy = SecurityPolicy.Basic256Sha256;
                            return endpoint;
                        }
                        catch (Exception)
                        {
                            return endpoint;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // no handling needed, we work with 4840 port
            }
            // Same selection on port 4840, reached only when the 48010 query produced no list, an
            // empty list or an exception.
            try
            {
                var endpList = application.GetEndpoints($"opc.tcp://{serverIp}:{4840}");
                if (endpList != null && endpList.Any())
                {
                    var temp = endpList.Where(ePDesc => !string.IsNullOrEmpty(ePDesc.ProductUri));
                    try
                    {
                        var ePDesc = temp.Single(ne => ne.SecurityPolicy == SecurityPolicies.GetDisplayName(SecurityPolicies.None));
                        endpoint.Url = $"opc.tcp://{serverIp}:{4840}";
                        endpoint.ProductUri = ePDesc.ProductUri;
                        return endpoint;
                    }
                    catch (Exception)
                    {
                        try
                        {
                            var ePDesc = temp.Single(se => se.SecurityMode == MessageSecurityMode.SignAndEncrypt && se.SecurityPolicy == SecurityPolicies.GetDisplayName(SecurityPolicies.Basic256Sha256));
                            endpoint.Url = $"opc.tcp://{serverIp}:{4840}";
                            endpoint.ProductUri = ePDesc.ProductUri;
                            endpoint.SecurityMode = MessageSecurityMode.SignAndEncrypt;
                            endpoint.SecurityPolicy = SecurityPolicy.Basic256Sha256;
                            return endpoint;
                        }
                        catch (Exception)
                        {
                            return endpoint;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // no handling needed, endpoint is empty
            }
            // Reached when 4840 also yields nothing or throws: Url stays empty and security stays
            // None.
            return endpoint;
        }

        #endregion

        #region Methods.
        /// <summary>
        /// Gets oopc error from exeption.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        //----------------------------------------------------------------------
        private OpcUaError GetError(ServiceResultException exception)
        {
            // Null is rejected before logging, so every classified exception gets its message into
            // the log.
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }
            this.Logger?.InfoFormat(exception.Message);
            OpcUaError error;
            // Maps status codes to error groups: too many sessions or connections go to
            // ControllerInterface, login problems to ControllerLogin, an untrusted certificate to
            // ConnectionCertificate, anything else to ControllerContact; the error id is the
            // StatusCodes field name from GetErrorId.
            if (exception?.Result?.Code == StatusCodes.BadTooManySessions || exception?.Result?.Code == StatusCodes.BadMaxConnectionsReached)
            {
                error = new OpcUaError(GetErrorId(exception.Result.Code), ErrorGroup.ControllerInterface, exception?.Result?.Code);
            }
            else
            if (exception?.Result?.Code == StatusCodes.BadIdentityTokenInvalid || exception?.Result?.Code == StatusCodes.BadUserAccessDenied && exception?.Message == "BadUserAccessDenied") 
            {
                // Because && binds tighter than ||, BadIdentityTokenInvalid always lands here,
                // while BadUserAccessDenied does only when the exception message is exactly
                // "BadUserAccessDenied"; otherwise it falls through to ControllerContact.
                error = new OpcUaError(GetErrorId(exception.Result.Code), ErrorGroup.ControllerLogin, exception?.Result?.Code);
            }
            else
            if (exception?.Result?.Code == StatusCodes.BadCertificateUntrusted)
            {
                error = new OpcUaError(GetErrorId(exception.Result.Code), ErrorGroup.ConnectionCertificate, exception?.Result?.Code);
            }
            else
            {
                // Example: the BadNoCommunication wrapper built by the constructor ends here as
                // ControllerContact with id "BadNoCommunication".
                error = new OpcUaError(GetErrorId(exception.Result.Code), ErrorGroup.ControllerContact, exception?.Result?.Code);
            }
            this.Logger?.InfoFormat(error.ToString());
            return error;
        }
        //----------------------------------------------------------------------
        /// <summary>
        /// Gets a opc error id from a opc result id.
        /// </summary>
        /// <param name="statusCode">the result state code</param>
        /// <returns>the id as string</returns>
        //----------------------------------------------------------------------
        private static string GetErrorId(uint statusCode)
        {
            // Scans the public fields of StatusCodes by reflection and returns the name of the
            // first whose value equals the code. Example: StatusCodes.BadCertificateUntrusted
            // yields "BadCertificateUntrusted"; a code with no matching field yields "Unknown".
            var fields = typeof(StatusCodes).GetFields();
            foreach (var field in fields)
            {
                if ((uint)field.GetValue(null) == statusCode)
                {
                    return field.Name;
                }
            }
            return "Unknown";
        }
        //----------------------------------------------------------------------
        // Methods - Cert. & Identity
        //----------------------------------------------------------------------
        private readonly Action<CertificateValidatingArgs> onCertificateValidating;
        /// <summary>
        /// Set by the certificate handler when the user trusts a certificate, read once by the
        /// constructor to allow one reconnect, and always cleared in the constructor's finally
        /// block.
        /// </summary>
        private bool retrySessionConnect;
        /// <summary>
        /// Invoke external event for security trust handling
        /// </summary>
        private void CertificateValidator_CertificateValidation(CertificateValidator sender, CertificateValidationEventArgs e)
        {
            // The caller's callback decides trust synchronously through args.IsTrusted, which
            // becomes e.Accept; it is invoked without a null check, so a secured connect needs a
            // non-null onCertificateValidating.
            var args = new CertificateValidatingArgs(e.Certificate);
            onCertificateValidating.Invoke(args);
            e.Accept = args.IsTrusted;
            // A trusted certificate also arms the single connect retry and is added to the trusted
            // issuer store unless a certificate with the same thumbprint is already there, so
            // repeated connects add no duplicates.
            if (args.IsTrusted)
            {
                retrySessionConnect = true;
                try
                {
                    var certStore = application
                        .Configuration
                        .SecurityConfiguration
                        .TrustedIssuerCertificates
                        .OpenStore();
                    if (certStore != null)
                    {
                        // Result and Wait block on the store operations, keeping the handler
                        // synchronous with the validation it answers.
                        X509Certificate2Collection certCollection = certStore.FindByThumbprint(e.Certificate.Thumbprint).Result;
                        if (certCollection == null || certCollection.Count == 0)
                        {
                            certStore.Add(e.Certificate).Wait();
                        }
                    }
                }
                catch (Exception)
                {
                    // Store failures are only logged; e.Accept was already set above, so the trust
                    // decision stands.
                    Logger?.InfoFormat($"Trusted Certificate could not be generated - {Session.Id.Identifier} - {DateTime.Now}");
                }
            }
            else
            {
                // A rejected certificate goes to the rejected certificate store, with the same
                // thumbprint check against duplicates.
                try
                {
                    var certStore = application
                        .Configuration
                        .SecurityConfiguration
                        .RejectedCertificateStore
                        .OpenStore();
                    if (certStore != null)
                    {
                        X509Certificate2Collection certCollection = certStore.FindByThumbprint(e.Certificate.Thumbprint).Result;
                        if (certCollection == null || certCollection.Count == 0)
                        {
                            certStore.Add(e.Certificate).Wait();
                        }
                    }
                }
                catch
                {
                    Logger?.InfoFormat($"Untrusted Certificate could not be generated - {Session.Id.Identifier} - {DateTime.Now}");
                }
            }
        }
        /// <summary>
        /// Setting new session, depends on the purpose and state of the instance
        /// </summary>
        /// <param name="purpose"></param>
        /// <param name="deviceConnectionId"></param>
        /// <returns></returns>
        public bool SetCheckPurpose(SessionPurpose purpose, string deviceConnectionId)
        {
            // Lets an existing session take on another purpose; true means the purpose was newly
            // claimed, false means it is already held or the purpose is not handled. Device is a
            // single flag, Ecat is tracked per connection id. Example: with EcatAddresses ["A"],
            // Ecat "A" returns false and Ecat "B" returns true, leaving ["A","B"].
            switch (purpose)
            {
                case SessionPurpose.Device:
                    if (DeviceInit) return false;
                    DeviceInit = true;
                    return true;
                case SessionPurpose.Ecat:
                    if (EcatAddresses.Contains(deviceConnectionId)) return false;
                    EcatAddresses.Add(deviceConnectionId);
                    EcatInit = true;
                    return true;
                default:
                    return false;
            }
        }
        //----------------------------------------------------------------------
        // Methods - Error und Dispose
        //----------------------------------------------------------------------
        #region Methods - Error und Dispose.
        public void Reset(SessionPurpose purpose, string deviceConnectionId)
        {
            // Releases what SetCheckPurpose or the constructor claimed; an Ecat id not in the list
            // is ignored, and the session itself stays open. Example: ["A","B"] reset with "A"
            // gives ["B"] and EcatInit true, then "B" gives [] and false.
            switch (purpose)
            {
                case SessionPurpose.Device:
                    DeviceInit = false;
                    break;
                case SessionPurpose.Ecat:
                    if (EcatAddresses.Contains(deviceConnectionId))
                    {
                        EcatAddresses.Remove(deviceConnectionId);
                    }
                    EcatInit = EcatAddresses.Any();
                    break;
            }
        }
        /// <summary>
        /// Runs on each keep-alive of the session; KeepAliveState makes the events edge-triggered,
        /// so each loss and each recovery is signalled once however many keep-alives repeat it.
        /// Example: bad status raises SignalConnectionLost, a second bad one raises nothing, a null
        /// status then raises ConnectionLost.
        /// </summary>
        private void Session_KeepAlive(object sender, KeepAliveEventArgs e)
        {
            Logger?.InfoFormat($"KeepAlive - {Session.Id.Identifier} - {e?.Status} - Keep alive: {KeepAliveState}");
            // A non-null status counts as loss only for BadNoCommunication or
            // BadSecureChannelClosed; any other non-null status, good or bad, leaves the state and
            // events untouched.
            if (e?.Status != null)
            {
                if (e.Status.Code == StatusCodes.BadNoCommunication || e.Status.Code == StatusCodes.BadSecureChannelClosed)
                {
                    if (KeepAliveState)
                    {
                        KeepAliveState = false;
                        SignalConnectionLost?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            else
            {
                // Only a keep-alive with a null status counts as recovery, and ConnectionLost is
                // the event raised for it.
                if (!KeepAliveState)
                {
                    KeepAliveState = true;
                    Logger?.InfoFormat($"Keep alive: connection lost, but now session is restored - {Session.Id.Identifier} - {DateTime.Now}");
                    ConnectionLost?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        #endregion
        #region Methods - Error und Dispose.
        /// <summary>
        /// Reads the server's BuildInfo and returns true only for a software version whose major
        /// part is below 2; a bad status, another value type or an unparsable version gives false.
        /// Example: "1.4.2" yields true, "2.0.1" false, and "1" false because Version.TryParse
        /// needs at least major and minor.
        /// </summary>
        public bool CheckServerBuildVersion()
        {
            var softwareVersionNodeId = new NodeId(VariableIds.Server_ServerStatus_BuildInfo);
            var readValueId = new ReadValueId
            {
                NodeId = softwareVersionNodeId,
                AttributeId = Attributes.Value
            };
            // No try here: exceptions from the read reach the caller, including CheckIdentity.
            DataValueEx result = Session.Read(readValueId);
            if (StatusCode.IsGood(result.StatusCode))
            {
                if (result.Value is ExtensionObject extObject)
                {
                    if (extObject.Body is BuildInfo buildInfo)
                    {
                        if (Version.TryParse(buildInfo.SoftwareVersion, out var softwareVersion))
                        {
                            // Only Major is compared, so "1.99" also yields true.
                            return (softwareVersion.Major < 2);
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Looks for an "EngineeringItf" node directly under "Objects" among the references
        /// returned for a null node id; returns true on the first match, false when none is found
        /// or when any browse throws, the error then being logged.
        /// </summary>
        public bool HasEngineeringInterfaceModel()
        {
            try
            {
                IList<ReferenceDescriptionEx> browseResultBs = Session.Browse((NodeId)null);
                if (browseResultBs != null)
                {
                    foreach (var node in browseResultBs)
                    {
                        if (node.BrowseName.Name == "Objects")
                        {
                            // Rebuilt from identifier and namespace index only, giving the NodeId
                            // that Browse takes.
                            var NodeSeNode = new NodeId(node.NodeId.Identifier, node.NodeId.NamespaceIndex);
                            IList<ReferenceDescriptionEx> browseResultSeNode = Session.Browse(NodeSeNode);
                            foreach (var browseNode in browseResultSeNode)
                            {
                                if (browseNode.BrowseName.Name == "EngineeringItf")
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger?.InfoFormat("Browse Error: " + e.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Walks the same path as HasEngineeringInterfaceModel, logging each visited display name
        /// indented by depth and recording the PM1, ETC1 and FS node ids it meets; under "Types" it
        /// only logs the chain DataTypes, OPC Binary, TypeDictionary and that dictionary's entries.
        /// Returns false only when a browse throws, so true does not mean any node id was found.
        /// </summary>
        public bool BrowseEngineeringInterfaceModel()
        {
            try
            {
                Logger?.InfoFormat("This is the address space of server: {0}", Session.Url);
                IList<ReferenceDescriptionEx> browseResultBs = Session.Browse((NodeId)null);
                if (browseResultBs != null)
                {
                    foreach (var node in browseResultBs)
                    {
                        Logger?.InfoFormat("  -" + node.DisplayName?.ToString());
                        if (node.BrowseName.Name == "Objects")
                        {
                            var NodeIdObjects = new NodeId(node.NodeId.Identifier, node.NodeId.NamespaceIndex);
                            IList<ReferenceDescriptionEx> browseResultObjects = Session.Browse(NodeIdObjects);
                            foreach (var nodeEngineeringInterface in browseResultObjects)
                            {
                                Logger?.InfoFormat("     -" + nodeEngineeringInterface.DisplayName?.ToString());
                                if (nodeEngineeringInterface.BrowseName.Name == "EngineeringItf")
                                {
                                    var nodeIdEngineeringItf = new NodeId(nodeEngineeringInterface.NodeId.Identifier, nodeEngineeringInterface.NodeId.NamespaceIndex);
                                    IList<ReferenceDescriptionEx> browseResultEngineeringItf = Session.Browse(nodeIdEngineeringItf);
                                    foreach (var nodeEngineeringItf in browseResultEngineeringItf)
                                    {
                                        Logger?.InfoFormat("        -" + nodeEngineeringItf.DisplayName?.ToString());
                                        if (nodeEngineeringItf.BrowseName.Name == "PM")
                                        {
                                            var nodeIdPm = new NodeId(nodeEngineeringItf.NodeId.Identifier, nodeEngineeringItf.NodeId.NamespaceIndex);
                                            IList<ReferenceDescriptionEx> browseResultPm = Session.Browse(nodeIdPm);
                                            foreach (var node1 in browseResultPm)
                                            {
                                                Logger?.InfoFormat("            -" + node1.DisplayName?.ToString());
                                                if (node1.BrowseName.Name == "PM1")
                                                {
                                                    // PM1 is stored and browsed for DeviceState,
                                                    // Connect, Disconnect and the Parameter folder,
                                                    // whose children give the five PariNode method ids;
                                                    // the name checks are independent, so each child can
                                                    // fill at most the id whose name it has.
                                                    this.Pm1Root = new NodeId(node1.NodeId.Identifier, node1.NodeId.NamespaceIndex);
                                                    IList<ReferenceDescriptionEx> browseResultPm1 = Session.Browse(this.Pm1Root);
                                                    foreach (ReferenceDescriptionEx node2 in browseResultPm1)
                                                    {
                                                        Logger?.InfoFormat("                -" + node2.DisplayName?.ToString());
                                                        if (node2.BrowseName.Name == "DeviceState")
                                                        {
                                                            this.Pm1DeviceState = new NodeId(node2.NodeId.Identifier, node2.NodeId.NamespaceIndex);
                                                        }
                                                        if (node2.BrowseName.Name == "Connect")
                                                        {
                                                            this.Pm1MethodConnect = new NodeId(node2.NodeId.Identifier, node2.NodeId.NamespaceIndex);
                                                        }
                                                        if (node2.BrowseName.Name == "Disconnect")
                                                        {
                                                            this.Pm1MethodDisconnect = new NodeId(node2.NodeId.Identifier, node2.NodeId.NamespaceIndex);
                                                        }
                                                        if (node2.BrowseName.Name == "Parameter")
                                                        {
                                                            this.Pm1ParameterRoot = new NodeId(node2.NodeId.Identifier, node2.NodeId.NamespaceIndex);
                                                            var browseResultPm1Parameter = Session.Browse(this.Pm1ParameterRoot);
                                                            foreach (var node3 in browseResultPm1Parameter)
                                                            {
                                                                Logger?.InfoFormat("                  -" + node3.DisplayName?.ToString());
                                                                if (node3.BrowseName.Name == "AddPariNode")
                                                                {
                                                                    this.Pm1ParameterMethodAddPariNode = new NodeId(node3.NodeId.Identifier, node3.NodeId.NamespaceIndex);
                                                                }
                                                                if (node3.BrowseName.Name == "AddPariNodes")
                                                                {
                                                                    this.Pm1ParameterMethodAddPariNodes = new NodeId(node3.NodeId.Identifier, node3.NodeId.NamespaceIndex);
                                                                }
                                                                if (node3.BrowseName.Name == "DeleteAllPariNodes")
                                                                {
                                                                    this.Pm1ParameterMethodDeleteAllPariNodes = new NodeId(node3.NodeId.Identifier, node3.NodeId.NamespaceIndex);
                                                                }
                                                                if (node3.BrowseName.Name == "DeletePariNode")
                                                                {
                                                                    this.Pm1ParameterMethodDeletePariNode = new NodeId(node3.NodeId.Identifier, node3.NodeId.NamespaceIndex);
                                                                }
                                                                if (node3.BrowseName.Name == "DeletePariNodes")
                                                                {
                                                                    this.Pm1ParameterMethodDeletePariNodes = new NodeId(node3.NodeId.Identifier, node3.NodeId.NamespaceIndex);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Checked on the same EngineeringItf child as PM; ETC1 is
                                        // searched like PM1 and also yields ScanBus.
                                        if (nodeEngineeringItf.BrowseName.Name == "ETC")
                                        {
                                            var nodeIdEtc = new NodeId(nodeEngineeringItf.NodeId.Identifier, nodeEngineeringItf.NodeId.NamespaceIndex);
                                            IList<ReferenceDescriptionEx> browseResultEtc = Session.Browse(nodeIdEtc);
                                            foreach (ReferenceDescriptionEx node4 in browseResultEtc)
                                            {
                                                Logger?.InfoFormat("        -" + node4.DisplayName?.ToString());
                                                if (node4.BrowseName.Name == "ETC1")
                                                {
                                                    this.Etc1Root = new NodeId(node4.NodeId.Identifier, node4.NodeId.NamespaceIndex);
                                                    IList<ReferenceDescriptionEx> browseResultEtc1 = Session.Browse(this.Etc1Root);
                                                    foreach (ReferenceDescriptionEx node5 in browseResultEtc1)
                                                    {
                                                        Logger?.InfoFormat("           -" + node5.DisplayName?.ToString());
                                                        if (node5.BrowseName.Name == "DeviceState")
                                                        {
                                                            this.Etc1DeviceState = new NodeId(node5.NodeId.Identifier, node5.NodeId.NamespaceIndex);
                                                        }
                                                        if (node5.BrowseName.Name == "Connect")
                                                        {
                                                            this.Etc1MethodConnect = new NodeId(node5.NodeId.Identifier, node5.NodeId.NamespaceIndex);
                                                        }
                                                        if (node5.BrowseName.Name == "Disconnect")
                                                        {
                                                            this.Etc1MethodDisconnect = new NodeId(node5.NodeId.Identifier, node5.NodeId.NamespaceIndex);
                                                        }
                                                        if (node5.BrowseName.Name == "ScanBus")
                                                        {
                                                            this.Etc1MethodScanBus = new NodeId(node5.NodeId.Identifier, node5.NodeId.NamespaceIndex);
                                                        }
                                                        if (node5.BrowseName.Name == "Parameter")
                                                        {
                                                            this.Etc1ParameterRoot = new NodeId(node5.NodeId.Identifier, node5.NodeId.NamespaceIndex);
                                                            var browseResultEtc1Parameter = Session.Browse(this.Etc1ParameterRoot);
                                                            foreach (var node6 in browseResultEtc1Parameter)
                                                            {
                                                                Logger?.InfoFormat("                -" + node6.DisplayName?.ToString());
                                                                if (node6.BrowseName.Name == "AddPariNode")
                                                                {
                                                                    this.Etc1ParameterMethodAddPariNode = new NodeId(node6.NodeId.Identifier, node6.NodeId.NamespaceIndex);
                                                                }
                                                                if (node6.BrowseName.Name == "AddPariNodes")
                                                                {
                                                                    this.Etc1ParameterMethodAddPariNodes = new NodeId(node6.NodeId.Identifier, node6.NodeId.NamespaceIndex);
                                                                }
                                                                if (node6.BrowseName.Name == "DeleteAllPariNodes")
                                                                {
                                                                    this.Etc1ParameterMethodDeleteAllPariNodes = new NodeId(node6.NodeId.Identifier, node6.NodeId.NamespaceIndex);
                                                                }
                                                                if (node6.BrowseName.Name == "DeletePariNode")
                                                                {
                                                                    this.Etc1ParameterMethodDeletePariNode = new NodeId(node6.NodeId.Identifier, node6.NodeId.NamespaceIndex);
                                                                }
                                                                if (node6.BrowseName.Name == "DeletePariNodes")
                                                                {
                                                                    this.Etc1ParameterMethodDeletePariNodes = new NodeId(node6.NodeId.Identifier, node6.NodeId.NamespaceIndex);
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                        // FS records only its own node id.
                                        if (nodeEngineeringItf.BrowseName.Name == "FS")
                                        {
                                            this.FsRoot = new NodeId(nodeEngineeringItf.NodeId.Identifier, nodeEngineeringItf.NodeId.NamespaceIndex);
                                        }

                                    }
                                }
                            }
                        }
                        // Checked for every top-level node independently of the Objects branch;
                        // nothing found here is stored, it is only logged.
                        if (node.BrowseName.Name == "Types")
                        {
                            var NodeIdTypes = new NodeId(node.NodeId.Identifier, node.NodeId.NamespaceIndex);
                            IList<ReferenceDescriptionEx> browseResultTypes = Session.Browse(NodeIdTypes);
                            foreach (var node1 in browseResultTypes)
                            {
                                Logger?.InfoFormat("     -" + node1.DisplayName?.ToString());
                                if (node1.BrowseName.Name == "DataTypes")
                                {
                                    // NodeIdTypes is reused at each deeper level and holds
                                    // whichever node is being browsed at that moment.
                                    NodeIdTypes = new NodeId(node1.NodeId.Identifier, node1.NodeId.NamespaceIndex);
                                    IList<ReferenceDescriptionEx> browseResultDataTypes = Session.Browse(NodeIdTypes);
                                    foreach (var node4 in browseResultDataTypes)
                                    {
                                        Logger?.InfoFormat("     -" + node4.DisplayName?.ToString());
                                        if (node4.BrowseName.Name == "OPC Binary")
                                        {
                                            NodeIdTypes = new NodeId(node4.NodeId.Identifier, node4.NodeId.NamespaceIndex);
                                            IList<ReferenceDescriptionEx> browseResultOpcBinary = Session.Browse(NodeIdTypes);
                                            foreach (var node5 in browseResultOpcBinary)
                                            {
                                                Logger?.InfoFormat("     -" + node5.DisplayName?.ToString());
                                                if (node5.BrowseName.Name == "TypeDictionary")
                                                {
                                                    NodeIdTypes = new NodeId(node5.NodeId.Identifier, node5.NodeId.NamespaceIndex);
                                                    IList<ReferenceDescriptionEx> browseResultTypeDictionary = Session.Browse(NodeIdTypes);
                                                    foreach (var node6 in browseResultTypeDictionary)
                                                    {
                                                        Logger?.InfoFormat("     -" + node6.DisplayName?.ToString() + " - " + node6.NodeId?.ToString() + " - " + node6.TypeId?.ToString());
                                                    }

                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Node ids assigned before the failure keep their new values; the others keep
                // whatever they held before this call.
                Logger?.InfoFormat("Browse Error: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the Value attribute of node 12911 in namespace 0 and converts it with
        /// Convert.ToUInt32. Example: a value of 65535 gives 65535, a value of -1 throws
        /// OverflowException and gives 8000, and a null value converts to 0.
        /// </summary>
        private UInt32 GetMaxByteStringLength()
        {
            var readValueIdMaxByteStringLength = new ReadValueId
            {
                NodeId = new NodeId(12911u, 0),
                AttributeId = Attributes.Value
            };
            var result = Session.Read(readValueIdMaxByteStringLength);
            // Any status other than exactly Good, including uncertain ones, takes the 8000
            // fallback.
            if (result.StatusCode != StatusCodes.Good)
            {
                return 8000;
            }
            try
            {
                return Convert.ToUInt32(result.Value);

            }
            catch (Exception)
            {
                return 8000;
            }
        }

        /// <summary>
        /// When server login is requested, compare session identity with given credentials.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="anonymous"></param>
        /// <returns></returns>
        public bool CheckIdentity(string username, string password, bool anonymous)
        {
            //Session transferred or reconnect is call.
            var sessionTransferred = !anonymous && string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password);
            // The anonymous and transferred cases accept an anonymous session only when anonymous
            // was asked for, and a user name session only when it carries the default user name
            // and password of ControllerEngineeringInterface and CheckServerBuildVersion reports a
            // major version below 2. Example: anonymous false with empty credentials on an
            // anonymous session returns false.
            if (anonymous || sessionTransferred)
            {
                switch (Session?.UserIdentity?.TokenType)
                {
                    case UserTokenType.Anonymous:
                        return anonymous;
                    case UserTokenType.UserName:
                        var token = Session.UserIdentity.GetIdentityToken() as UserNameIdentityToken;
                        if (token == null) return false;
                        var defaultToken = ControllerEngineeringInterface.DefaultUserIdentity.GetIdentityToken() as UserNameIdentityToken;
                        if (token.UserName != defaultToken?.UserName || token.DecryptedPassword != defaultToken?.DecryptedPassword) return false;
                        return CheckServerBuildVersion();
                    default: return false;
                }
            }
            // Explicit credentials need a user name session whose token matches both user name and
            // decrypted password exactly, using ordinal string comparison.
            if (Session?.UserIdentity?.TokenType != UserTokenType.UserName)
            {
                return false;
            }
            var userNameIdentityToken = Session.UserIdentity.GetIdentityToken() as UserNameIdentityToken;
            if (userNameIdentityToken == null)
            {
                return false;
            }
            if (userNameIdentityToken.UserName != username || userNameIdentityToken.DecryptedPassword != password)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        //----------------------------------------------------------------------
        public void Dispose()
        {
            // Detaches the keep-alive handler before disposing the session so this instance stops
            // reacting to keep-alives; a null Session, left by a failed construction, skips both
            // steps, and subscribers of ConnectionLost and SignalConnectionLost are left in place.
            if (Session != null)
            {
                Session.KeepAlive -= Session_KeepAlive;
            }
            Session?.Dispose();
        }
        #endregion
        #endregion
    }
}
