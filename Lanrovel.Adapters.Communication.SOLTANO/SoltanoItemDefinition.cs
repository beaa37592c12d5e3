using Lanrovel.Engineering.Communication.Contracts.Model;
using Soltano.Service.Contracts;

namespace Lanrovel.Adapters.Communication.SOLTANO
{
    /// <summary>A parameter of the device of a connection: index, subindex and its data type (VTTypes).</summary>
    public class SoltanoItemDefinition : IItemDefinition
    {
        public SoltanoItemDefinition(SoltanoConnection connection, ushort index, byte subIndex, ItemDataType itemDataType, ushort dataType)
        {
            Connection = connection;
            Index = index;
            SubIndex = subIndex;
            ItemDataType = itemDataType;
            DataType = dataType;
        }

        public SoltanoConnection Connection { get; }

        /// <summary>Gets the connection's id and "par_&lt;index&gt;_&lt;subindex&gt;_&lt;type&gt;".</summary>
        public string Id => $"{Connection.Id}.par_{Index}_{SubIndex}_{ItemDataType}";

        public ushort Index { get; }

        public byte SubIndex { get; }

        public ItemDataType ItemDataType { get; }

        public ushort DataType { get; }

        /// <summary>The service's parameter on the connection as it is open now.</summary>
        public Parameter Parameter => new Parameter { HandleConnection = Connection.Handle, Index = Index, SubIndex = SubIndex, DataType = DataType };
    }
}
