using Lanrovel.Engineering.Communication.Contracts.Model;
using Opc.Ua;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// A parameter of the controller, or of the device behind it, by index and subindex: the variable
    /// node that the controller's Engineering Interface made for it.
    /// </summary>
    public class OpcUaItemDefinition : IItemDefinition
    {
        public OpcUaItemDefinition(OpcUaConnection connection, int index, int subIndex, ItemDataType itemDataType, NodeId node)
        {
            Connection = connection;
            Index = index;
            SubIndex = subIndex;
            ItemDataType = itemDataType;
            Node = node;
        }

        public OpcUaConnection Connection { get; }

        public int Index { get; }

        public int SubIndex { get; }

        public ItemDataType ItemDataType { get; }

        /// <summary>Gets the parameter's variable node.</summary>
        public NodeId Node { get; }

        /// <summary>Gets the connection's id and "par_&lt;index&gt;_&lt;subindex&gt;_&lt;type&gt;".</summary>
        public string Id => $"{Connection.Id}.par_{Index}_{SubIndex}_{ItemDataType}";
    }
}
