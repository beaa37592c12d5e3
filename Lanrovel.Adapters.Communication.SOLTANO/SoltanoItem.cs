using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.SOLTANO
{
    /// <summary>A parameter monitored in the channel's monitoring group; its handle is the service's entry.</summary>
    public class SoltanoItem : IItem
    {
        public SoltanoItem(SoltanoItemDefinition itemDefinition, uint handle)
        {
            ItemDefinition = itemDefinition;
            Handle = handle;
        }

        public SoltanoItemDefinition ItemDefinition { get; }

        public uint Handle { get; }

        /// <inheritdoc />
        public IConnection Connection => ItemDefinition.Connection;
    }
}
