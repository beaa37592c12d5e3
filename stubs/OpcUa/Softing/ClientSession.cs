// Stand-in for the session, browse, read, write and method call classes of the Softing OPC UA client SDK
// (namespace Softing.Opc.Ua.Client). The session talks to the in-process controller stand-in
// (OpcUa.StandIn.UaServer) at its url; a timer checks every KeepAliveInterval ms that the server still
// holds the session and reports that through KeepAlive.
using System;
using System.Collections.Generic;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Client;
using OpcUa.StandIn;

namespace Softing.Opc.Ua.Client
{
    public class ClientSession : IDisposable
    {
        private readonly UaApplication application;
        private readonly MessageSecurityMode securityMode;
        private UaServer server;
        private Timer keepAliveTimer;
        private int keepAliveInterval = 5000;

        internal ClientSession(UaApplication application, string url, MessageSecurityMode securityMode, UserIdentity userIdentity)
        {
            this.application = application;
            this.securityMode = securityMode;
            Url = url;
            UserIdentity = userIdentity;
        }

        public string Url { get; }

        public string SessionName { get; set; }

        public UserIdentity UserIdentity { get; }

        /// <summary>The id the server gave the session; null until connected.</summary>
        public NodeId Id { get; private set; }

        public int KeepAliveInterval
        {
            get => keepAliveInterval;
            set
            {
                keepAliveInterval = value;
                keepAliveTimer?.Change(value, value);
            }
        }

        public event EventHandler<KeepAliveEventArgs> KeepAlive;

        /// <summary>Opens the session; a secured one first has the server certificate validated.</summary>
        public void Connect(bool deep, bool active)
        {
            var found = UaServer.Find(Url) ?? throw new ServiceResultException(StatusCodes.BadNoCommunication);
            if (securityMode != MessageSecurityMode.None)
            {
                application.Configuration.CertificateValidator.Validate(found.Certificate, application.Configuration.SecurityConfiguration);
            }
            Id = found.OpenSession(Url, securityMode, UserIdentity);
            server = found;
            keepAliveTimer = new Timer(state => CheckKeepAlive(), null, keepAliveInterval, keepAliveInterval);
        }

        public IList<ReferenceDescriptionEx> Browse(NodeId nodeId) => Server.Browse(nodeId);

        public DataValueEx Read(ReadValueId readValueId) => Server.Read(readValueId);

        public StatusCode Write(WriteValue writeValue) => Server.Write(writeValue);

        internal StatusCode Call(NodeId objectId, NodeId methodId, object[] inputArguments, out IList<object> outputArguments)
        {
            return Server.Call(objectId, methodId, inputArguments, out outputArguments);
        }

        public void Dispose()
        {
            keepAliveTimer?.Dispose();
            server?.CloseSession(Id);
            server = null;
        }

        private UaServer Server => IsAlive ? server : throw new ServiceResultException(StatusCodes.BadNoCommunication);

        private bool IsAlive => server != null && UaServer.Find(Url) == server && server.HasSession(Id);

        private void CheckKeepAlive()
        {
            KeepAlive?.Invoke(this, new KeepAliveEventArgs(IsAlive ? null : new ServiceResult(StatusCodes.BadNoCommunication)));
        }
    }

    public class ReferenceDescriptionEx
    {
        public QualifiedName BrowseName { get; set; }

        public LocalizedText DisplayName { get; set; }

        public ExpandedNodeId NodeId { get; set; }

        /// <summary>The node's type definition; null for methods.</summary>
        public ExpandedNodeId TypeId { get; set; }
    }

    public class DataValueEx
    {
        public StatusCode StatusCode { get; set; }

        public object Value { get; set; }
    }

    /// <summary>A method of an object, called with its input arguments.</summary>
    public class ClientMethod
    {
        private readonly ClientSession session;
        private readonly NodeId objectId;
        private readonly NodeId methodId;

        public ClientMethod(ClientSession session, NodeId objectId, NodeId methodId, string name)
        {
            this.session = session;
            this.objectId = objectId;
            this.methodId = methodId;
        }

        public StatusCode Call(object[] inputArguments, out IList<object> outputArguments)
        {
            return session.Call(objectId, methodId, inputArguments, out outputArguments);
        }
    }
}
