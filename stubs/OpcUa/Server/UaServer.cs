// Stand-in for the controller's OPC UA server (a device, not rebuilt), in process. A test or example
// makes one for a host and its ports, sets it up (product uri, build version, MaxByteStringLength,
// certificate, users, the nodes below Objects, among them the parameter access of UaParameters) and
// starts it; the client stand-in then reaches it at opc.tcp://<host>:<port>. No socket is opened. Each
// port offers an endpoint without security (unless SecurityNone is false) and, when a certificate is set,
// one with SignAndEncrypt/Basic256Sha256 that presents it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using Softing.Opc.Ua.Client;

namespace OpcUa.StandIn
{
    public class UaServer : IDisposable
    {
        private static readonly Dictionary<string, UaServer> Listening = new Dictionary<string, UaServer>();

        private readonly string host;
        private readonly int[] ports;
        private readonly Dictionary<NodeId, UaNode> nodes = new Dictionary<NodeId, UaNode>();
        private readonly HashSet<NodeId> sessions = new HashSet<NodeId>();
        private readonly UaNode root;
        private readonly UaNode maxByteStringLength;
        private uint lastSession;

        public UaServer(string host, params int[] ports)
        {
            this.host = host;
            this.ports = ports;
            root = Register(new UaNode(this, new NodeId(84u, 0), "Root", UaNode.FolderType));
            Objects = root.Adopt(new UaNode(this, new NodeId(85u, 0), "Objects", UaNode.FolderType));
            root.Adopt(new UaNode(this, new NodeId(86u, 0), "Types", UaNode.FolderType));
            root.Adopt(new UaNode(this, new NodeId(87u, 0), "Views", UaNode.FolderType));
            var server = Objects.Adopt(new UaNode(this, new NodeId(2253u, 0), "Server", UaNode.FolderType));
            server.Adopt(new UaNode(this, new NodeId(2256u, 0), "ServerStatus", UaNode.VariableType))
                .Adopt(new UaNode(this, VariableIds.Server_ServerStatus_BuildInfo, "BuildInfo", UaNode.VariableType)).Value = new ExtensionObject(BuildInfo);
            maxByteStringLength = server.Adopt(new UaNode(this, new NodeId(2268u, 0), "ServerCapabilities", UaNode.FolderType))
                .Adopt(new UaNode(this, VariableIds.Server_ServerCapabilities_MaxByteStringLength, "MaxByteStringLength", UaNode.VariableType));
            MaxByteStringLength = 65535;
        }

        public string ProductUri { get; set; } = "urn:controller";

        public BuildInfo BuildInfo { get; } = new BuildInfo { SoftwareVersion = "1.0.0" };

        public uint MaxByteStringLength
        {
            get => (uint)maxByteStringLength.Value;
            set => maxByteStringLength.Value = value;
        }

        /// <summary>The certificate of the secured endpoints; without one there are none.</summary>
        public X509Certificate2 Certificate { get; set; }

        public bool SecurityNone { get; set; } = true;

        public bool AllowAnonymous { get; set; } = true;

        /// <summary>User names and their passwords.</summary>
        public IDictionary<string, string> Users { get; } = new Dictionary<string, string>();

        public int MaxSessions { get; set; } = 10;

        public UaNode Objects { get; }

        internal Dictionary<uint, FileStream> OpenFiles { get; } = new Dictionary<uint, FileStream>();

        internal uint LastFileHandle { get; set; }

        /// <summary>Listens on the ports of the host; throws when another server listens there.</summary>
        public void Start()
        {
            lock (Listening)
            {
                if (ports.Any(port => Listening.ContainsKey(Key(host, port))))
                {
                    throw new InvalidOperationException("Address already in use.");
                }
                foreach (var port in ports)
                {
                    Listening[Key(host, port)] = this;
                }
            }
        }

        /// <summary>Stops listening; the sessions stay, as over a connection that is broken for a while.</summary>
        public void Stop()
        {
            lock (Listening)
            {
                foreach (var port in ports.Where(port => Find($"opc.tcp://{host}:{port}") == this))
                {
                    Listening.Remove(Key(host, port));
                }
            }
        }

        public void Dispose()
        {
            Stop();
            foreach (var stream in OpenFiles.Values)
            {
                stream.Dispose();
            }
        }

        /// <summary>The server listening at the url, or null.</summary>
        internal static UaServer Find(string url)
        {
            lock (Listening)
            {
                return Uri.TryCreate(url, UriKind.Absolute, out var uri) && Listening.TryGetValue(Key(uri.Host, uri.Port), out var server) ? server : null;
            }
        }

        internal IList<EndpointDescriptionEx> GetEndpoints(string url)
        {
            var endpoints = new List<EndpointDescriptionEx>();
            if (SecurityNone)
            {
                endpoints.Add(new EndpointDescriptionEx { EndpointUrl = url, ProductUri = ProductUri, SecurityMode = MessageSecurityMode.None, SecurityPolicy = SecurityPolicies.GetDisplayName(SecurityPolicies.None) });
            }
            if (Certificate != null)
            {
                endpoints.Add(new EndpointDescriptionEx { EndpointUrl = url, ProductUri = ProductUri, SecurityMode = MessageSecurityMode.SignAndEncrypt, SecurityPolicy = SecurityPolicies.GetDisplayName(SecurityPolicies.Basic256Sha256) });
            }
            return endpoints;
        }

        /// <summary>Checks the security mode and the identity and gives the new session's id.</summary>
        internal NodeId OpenSession(string url, MessageSecurityMode securityMode, UserIdentity identity)
        {
            if (GetEndpoints(url).All(endpoint => endpoint.SecurityMode != securityMode))
            {
                throw new ServiceResultException(StatusCodes.BadSecurityModeRejected);
            }
            var token = identity?.GetIdentityToken() as UserNameIdentityToken;
            if (token == null ? !AllowAnonymous : !Users.TryGetValue(token.UserName ?? string.Empty, out var password) || password != token.DecryptedPassword)
            {
                throw new ServiceResultException(token == null ? StatusCodes.BadIdentityTokenInvalid : StatusCodes.BadUserAccessDenied);
            }
            lock (sessions)
            {
                if (sessions.Count >= MaxSessions)
                {
                    throw new ServiceResultException(StatusCodes.BadTooManySessions);
                }
                var id = new NodeId(++lastSession, 1);
                sessions.Add(id);
                return id;
            }
        }

        internal bool HasSession(NodeId id)
        {
            lock (sessions)
            {
                return sessions.Contains(id);
            }
        }

        internal void CloseSession(NodeId id)
        {
            lock (sessions)
            {
                sessions.Remove(id);
            }
        }

        /// <summary>The children of a node; null browses the root.</summary>
        internal IList<ReferenceDescriptionEx> Browse(NodeId nodeId)
        {
            lock (nodes)
            {
                var node = nodeId == null ? root : Find(nodeId) ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
                return node.Children.Select(child => new ReferenceDescriptionEx
                {
                    BrowseName = new QualifiedName(child.Name, child.NodeId.NamespaceIndex),
                    DisplayName = new LocalizedText(child.Name),
                    NodeId = new ExpandedNodeId(child.NodeId),
                    TypeId = child.TypeDefinition == null ? null : new ExpandedNodeId(child.TypeDefinition),
                }).ToList();
            }
        }

        /// <summary>Reads a variable's value; one whose device does not answer gives BadDeviceFailure.</summary>
        internal DataValueEx Read(ReadValueId readValueId)
        {
            lock (nodes)
            {
                var status = Variable(readValueId.NodeId, readValueId.AttributeId, out var node);
                try
                {
                    return new DataValueEx { StatusCode = status, Value = status == StatusCodes.Good ? node.Value : null };
                }
                catch (IOException)
                {
                    return new DataValueEx { StatusCode = StatusCodes.BadDeviceFailure };
                }
            }
        }

        /// <summary>Writes a variable's value; one whose device does not answer gives BadDeviceFailure.</summary>
        internal StatusCode Write(WriteValue writeValue)
        {
            lock (nodes)
            {
                var status = Variable(writeValue.NodeId, writeValue.AttributeId, out var node);
                try
                {
                    if (status == StatusCodes.Good)
                    {
                        node.Value = writeValue.Value?.Value;
                    }
                    return status;
                }
                catch (ServiceResultException exception)
                {
                    return exception.Result.Code;
                }
                catch (IOException)
                {
                    return StatusCodes.BadDeviceFailure;
                }
            }
        }

        /// <summary>Calls a method; an argument longer than MaxByteStringLength is refused.</summary>
        internal StatusCode Call(NodeId objectId, NodeId methodId, object[] inputArguments, out IList<object> outputArguments)
        {
            outputArguments = new List<object>();
            lock (nodes)
            {
                var method = Find(methodId);
                if (method?.Behaviour == null)
                {
                    return StatusCodes.BadMethodInvalid;
                }
                if (inputArguments.OfType<byte[]>().Any(bytes => bytes.Length > MaxByteStringLength))
                {
                    return StatusCodes.BadEncodingLimitsExceeded;
                }
                try
                {
                    outputArguments = method.Behaviour(objectId, inputArguments);
                    return StatusCodes.Good;
                }
                catch (ServiceResultException exception)
                {
                    return exception.Result.Code;
                }
                catch (Exception exception) when (exception is IOException || exception is InvalidCastException || exception is IndexOutOfRangeException)
                {
                    return StatusCodes.BadInvalidArgument;
                }
            }
        }

        internal UaNode Register(UaNode node)
        {
            lock (nodes)
            {
                nodes[node.NodeId] = node;
                return node;
            }
        }

        /// <summary>Removes a node that no folder holds, e.g. a parameter's variable.</summary>
        internal void Unregister(NodeId nodeId)
        {
            lock (nodes)
            {
                nodes.Remove(nodeId);
            }
        }

        /// <summary>The node of the id; null for none or no id.</summary>
        internal UaNode Find(NodeId nodeId)
        {
            lock (nodes)
            {
                return nodeId != null && nodes.TryGetValue(nodeId, out var node) ? node : null;
            }
        }

        /// <summary>Good when the node is a variable and the attribute its value.</summary>
        private StatusCode Variable(NodeId nodeId, uint attributeId, out UaNode node)
        {
            node = Find(nodeId);
            return node == null ? StatusCodes.BadNodeIdUnknown
                : attributeId != Attributes.Value || !UaNode.VariableType.Equals(node.TypeDefinition) ? StatusCodes.BadAttributeIdInvalid
                : StatusCodes.Good;
        }

        private static string Key(string host, int port) => host.ToLowerInvariant() + ":" + port;
    }
}
