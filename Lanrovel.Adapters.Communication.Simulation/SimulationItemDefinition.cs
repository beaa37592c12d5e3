using Lanrovel.Engineering.Communication.Contracts.Model;
using Soltano.Driver.Contracts;

namespace Lanrovel.Adapters.Communication.Simulation
{
    /// <summary>A parameter of a simulated device: index, subindex and the driver's data type.</summary>
    public class SimulationItemDefinition : IItemDefinition
    {
        public SimulationItemDefinition(SimulationConnection connection, ushort index, byte subIndex, ItemDataType itemDataType, ushort dataType)
        {
            Connection = connection;
            ItemDataType = itemDataType;
            Parameter = new DrvParameter(connection.Id, 0, index, subIndex, dataType);
        }

        public SimulationConnection Connection { get; }

        /// <summary>Gets the connection's id and "par_&lt;index&gt;_&lt;subindex&gt;_&lt;type&gt;".</summary>
        public string Id => $"{Connection.Id}.par_{Parameter.Index}_{Parameter.SubIndex}_{ItemDataType}";

        public ItemDataType ItemDataType { get; }

        /// <summary>Gets the driver's parameter.</summary>
        public DrvParameter Parameter { get; }
    }
}
