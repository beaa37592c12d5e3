// Stand-in for the controller's OPC UA server (a device, not rebuilt): one node of its address space, a
// folder, a variable with a value or a method with the behaviour the test or example gives it. Nodes
// that a test adds get the string id of their path below Objects in namespace 1, e.g.
// "EngineeringItf/PM/PM1/Connect".
using System;
using System.Collections.Generic;
using FirmwareDevice;
using Opc.Ua;

namespace OpcUa.StandIn
{
    public class UaNode
    {
        internal static readonly NodeId FolderType = new NodeId(61u, 0);
        internal static readonly NodeId VariableType = new NodeId(63u, 0);

        private readonly List<UaNode> children = new List<UaNode>();

        internal UaNode(UaServer server, NodeId nodeId, string name, NodeId typeDefinition)
        {
            Server = server;
            NodeId = nodeId;
            Name = name;
            TypeDefinition = typeDefinition;
        }

        public NodeId NodeId { get; }

        public string Name { get; }

        /// <summary>Null for a method.</summary>
        public NodeId TypeDefinition { get; }

        /// <summary>The value of a variable.</summary>
        public virtual object Value { get; set; }

        /// <summary>The behaviour of a method: called with the object id and the input arguments, it gives
        /// the output arguments or throws a ServiceResultException with the bad status.</summary>
        internal Func<NodeId, object[], object[]> Behaviour { get; private set; }

        internal UaServer Server { get; }

        internal virtual IEnumerable<UaNode> Children => children;

        public UaNode AddFolder(string name) => Add(name, FolderType);

        public UaNode AddVariable(string name, object value)
        {
            var node = Add(name, VariableType);
            node.Value = value;
            return node;
        }

        public UaNode AddMethod(string name, Func<NodeId, object[], object[]> behaviour)
        {
            var node = Add(name, null);
            node.Behaviour = behaviour;
            return node;
        }

        /// <summary>Adds a file directory (OPC UA FileDirectoryType) that shows the files and folders of a
        /// local directory, the device's file system.</summary>
        public UaNode AddFileDirectory(string name, string directory)
        {
            return Adopt(new UaFileDirectory(Server, ChildId(name), name, directory));
        }

        /// <summary>Adds the parameter access of a controller, PM1's "Parameter" object (see UaParameters) over
        /// the controller's parameter table; the server does not listen while the controller restarts.</summary>
        public UaNode AddParameters(string name, ProgrammingDevice controller)
        {
            controller.Restarting += down =>
            {
                if (down) Server.Stop();
                else Server.Start();
            };
            return Adopt(new UaParameters(Server, ChildId(name), name, new Dictionary<string, ProgrammingDevice> { { string.Empty, controller } }, false));
        }

        /// <summary>Adds the parameter access of the devices behind a controller, ETC1's "Parameter" object
        /// (see UaParameters) over the parameter tables of the devices by their addresses.</summary>
        public UaNode AddParameters(string name, IDictionary<string, ProgrammingDevice> devices)
        {
            return Adopt(new UaParameters(Server, ChildId(name), name, devices, true));
        }

        internal NodeId ChildId(string name)
        {
            return new NodeId(NodeId.NamespaceIndex == 1 ? NodeId.Identifier + "/" + name : name, 1);
        }

        internal UaNode Adopt(UaNode node)
        {
            children.Add(node);
            return Server.Register(node);
        }

        private UaNode Add(string name, NodeId typeDefinition)
        {
            return Adopt(new UaNode(Server, ChildId(name), name, typeDefinition));
        }
    }
}
