using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.Simulation
{
    /// <summary>Connection to one simulated device of a <see cref="SimulationChannel"/>; its id is the device's address on the driver.</summary>
    public class SimulationConnection : IConnection
    {
        public SimulationConnection(SimulationChannel channel, string id)
        {
            Channel = channel;
            Id = id;
        }

        /// <summary>Gets the device's address on the driver.</summary>
        public string Id { get; }

        /// <inheritdoc />
        public IChannel Channel { get; }

        /// <inheritdoc />
        public bool IsOpen { get; internal set; }

        /// <inheritdoc />
        public Credentials Credentials { get; set; }
    }
}
