using System;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using ItemDataType = Lanrovel.Engineering.Communication.Contracts.Model.ItemDataType;
using IItemDefinition = Lanrovel.Engineering.Communication.Contracts.Model.IItemDefinition;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// Index, subindex and data type of a value of a device on a connection; once registered on
    /// the server, it carries the server's handle.
    /// </summary>
    public class AdsItemDefinition : IItemDefinition
    {
        internal readonly AdsLd2Connection connection;

        public AdsItemDefinition(AdsLd2Connection connection, string accessPath, int index, int subIndex, ItemDataType itemDataType, bool isActive, int byteLength)
        {
            this.connection = connection;
            AccessPath = accessPath;
            Index = index;
            SubIndex = subIndex;
            ItemDataType = itemDataType;
            // The engineering types are named as the protocol's; its string array is the protocol's ArrayOfString.
            ItemDataTypeGrpc = itemDataType == ItemDataType.STRINGARRAY
                ? Lanrovel.AdapterProtocol.gRPC.Generated.ItemDataType.ArrayOfString
                : (Lanrovel.AdapterProtocol.gRPC.Generated.ItemDataType)Enum.Parse(typeof(Lanrovel.AdapterProtocol.gRPC.Generated.ItemDataType), itemDataType.ToString(), true);
            IsActive = isActive;
            ByteLength = byteLength;
        }

        public string AccessPath { get; }

        public string Id => $"{AccessPath}.par_{Index}_{SubIndex}_{ItemDataType}";

        public int ConnectionHandle => connection.ConnectionHandle;

        public int Index { get; }

        public int SubIndex { get; }

        public ItemDataType ItemDataType { get; }

        public Lanrovel.AdapterProtocol.gRPC.Generated.ItemDataType ItemDataTypeGrpc { get; }

        public bool IsActive { get; }

        public int ByteLength { get; }

        /// <summary>Gets or sets the server's handle of the definition; null until it is registered.</summary>
        public ItemDefinitionHandle ItemHandleGrpc { get; set; }
    }
}
