using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.Simulation
{
    /// <summary>An item of a parameter: read and written as its definition is.</summary>
    public class SimulationItem : IItem
    {
        public SimulationItem(SimulationItemDefinition itemDefinition)
        {
            ItemDefinition = itemDefinition;
        }

        public SimulationItemDefinition ItemDefinition { get; }

        /// <inheritdoc />
        public IConnection Connection => ItemDefinition.Connection;
    }
}
