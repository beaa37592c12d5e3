using Lanrovel.Implementations.Communication;
using Soltano.Driver.Contracts;

namespace Lanrovel.Adapters.Communication.Simulation
{
    /// <summary>The simulation driver as a channel: its id and name are the driver's; open while the driver is initialized.</summary>
    public class SimulationChannel : ChannelBase<SimulationConnection>
    {
        public SimulationChannel(CommunicationAdapterSimulation communicationAdapter, IDriver driver)
            : base(communicationAdapter)
        {
            Id = driver.Id;
            Name = driver.Name;
            ScanPath = string.Empty;
        }

        /// <inheritdoc />
        public override string Id { get; }

        /// <inheritdoc />
        public override string Name { get; }

        /// <summary>Gets or sets the initialized driver; null while the channel is closed.</summary>
        public IDriver Driver { get; set; }

        /// <inheritdoc />
        public override bool IsOpen => Driver != null;

        /// <inheritdoc />
        protected override SimulationConnection NewConnection(string id) => new SimulationConnection(this, id);

        /// <inheritdoc />
        protected override string IdOf(SimulationConnection connection) => connection.Id;
    }
}
