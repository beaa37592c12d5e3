using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.GDD
{
    /// <summary>A parameter of a device by code and subcode; its id names the index, 0x5FFF - code, as the other adapters'.</summary>
    public class GddItemDefinition : IItemDefinition
    {
        public GddItemDefinition(GddConnection connection, int code, int subCode, ItemDataType itemDataType)
        {
            Connection = connection;
            Code = code;
            SubCode = subCode;
            ItemDataType = itemDataType;
        }

        public GddConnection Connection { get; }

        public int Code { get; }

        public int SubCode { get; }

        public ItemDataType ItemDataType { get; }

        /// <inheritdoc />
        public string Id => $"{Connection.Address}.par_{0x5FFF - Code}_{SubCode}_{ItemDataType}";
    }
}
