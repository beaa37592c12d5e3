// Stand-in for the node addressing types of the OPC UA stack (namespace Opc.Ua): node ids, browse
// names, display texts and the read and write requests, as the client library 007 and the OPC UA adapter
// use them.
using System;

namespace Opc.Ua
{
    /// <summary>Identifies a node: an identifier (number, string or Guid) in a namespace.</summary>
    public class NodeId
    {
        public NodeId(object value, ushort namespaceIndex)
        {
            Identifier = value;
            NamespaceIndex = namespaceIndex;
        }

        public NodeId(uint value, ushort namespaceIndex) : this((object)value, namespaceIndex)
        {
        }

        public NodeId(NodeId nodeId) : this(nodeId.Identifier, nodeId.NamespaceIndex)
        {
        }

        public object Identifier { get; }

        public ushort NamespaceIndex { get; }

        public override bool Equals(object obj)
        {
            return obj is NodeId other && NamespaceIndex == other.NamespaceIndex && Equals(Identifier, other.Identifier);
        }

        public override int GetHashCode()
        {
            return (Identifier?.GetHashCode() ?? 0) ^ NamespaceIndex;
        }

        public override string ToString()
        {
            var kind = Identifier is uint ? "i" : Identifier is Guid ? "g" : "s";
            return (NamespaceIndex == 0 ? string.Empty : "ns=" + NamespaceIndex + ";") + kind + "=" + Identifier;
        }
    }

    /// <summary>A node id as a browse result gives it.</summary>
    public class ExpandedNodeId : NodeId
    {
        public ExpandedNodeId(NodeId nodeId) : base(nodeId)
        {
        }
    }

    public class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; }

        public ushort NamespaceIndex { get; }

        public override string ToString() => Name;
    }

    public class LocalizedText
    {
        public LocalizedText(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public override string ToString() => Text;
    }

    public static class Attributes
    {
        public const uint Value = 13;
    }

    /// <summary>Well-known variables of the server object.</summary>
    public static class VariableIds
    {
        public static readonly NodeId Server_ServerStatus_BuildInfo = new NodeId(2260u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxByteStringLength = new NodeId(12911u, 0);
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }

        public uint AttributeId { get; set; }
    }

    /// <summary>A value to write to an attribute of a node.</summary>
    public class WriteValue
    {
        public NodeId NodeId { get; set; }

        public uint AttributeId { get; set; }

        public DataValue Value { get; set; }
    }

    public class DataValue
    {
        public object Value { get; set; }
    }

    /// <summary>A structure value; its body is the decoded structure.</summary>
    public class ExtensionObject
    {
        public ExtensionObject(object body)
        {
            Body = body;
        }

        public object Body { get; }
    }

    public class BuildInfo
    {
        public string SoftwareVersion { get; set; }
    }
}
