/*
 * Pairs an LD2 item definition with the value-and-handle pair the server returned when the item
 * was added. It exposes the server handle from that pair and the connection from the definition.
 */
using Lanrovel.AdapterProtocol.gRPC.Generated;
using IConnection = Lanrovel.Engineering.Communication.Contracts.Model.IConnection;
using IItem = Lanrovel.Engineering.Communication.Contracts.Model.IItem;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>An item definition added to the channel's item group, with the server's handle and value.</summary>
    public class AdsItem : IItem
    {
        /// <summary>
        /// Kept for Connection, which reads the definition's connection field on each access.
        /// </summary>
        internal readonly AdsItemDefinition itemDefinitionAdsLd2;

        public AdsItem(AdsItemDefinition itemDefinition, ItemValueWithHandlePair itemValueWithHandlePair)
        {
            itemDefinitionAdsLd2 = itemDefinition;
            ItemValueWithHandlePair = itemValueWithHandlePair;
        }

        /// <summary>
        /// Read through the pair on every access rather than stored separately, so it is always the
        /// handle the server returned.
        /// </summary>
        public ItemHandle ItemHandle => ItemValueWithHandlePair.HandleItem;

        public ItemValueWithHandlePair ItemValueWithHandlePair { get; }

        /// <inheritdoc />
        public IConnection Connection => itemDefinitionAdsLd2.connection;
    }
}
