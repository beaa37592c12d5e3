using System;
using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// Connection to a controller, or to a device behind it: its id is the controller's IP address,
    /// optionally followed by "/" and the device's address. Open, it holds a session to the controller.
    /// </summary>
    public class OpcUaConnection : IConnection
    {
        public OpcUaConnection(OpcUaChannel channel, string id)
        {
            Channel = channel;
            Id = id;
        }

        public string Id { get; }

        /// <summary>Gets or sets the session to the controller; null while closed.</summary>
        public ControllerSession Session { get; set; }

        /// <summary>Gets the item definitions made over the session, by index, subindex and data type.</summary>
        internal Dictionary<Tuple<int, int, ItemDataType>, OpcUaItemDefinition> ItemDefinitions { get; } = new Dictionary<Tuple<int, int, ItemDataType>, OpcUaItemDefinition>();

        /// <inheritdoc />
        public IChannel Channel { get; }

        /// <summary>Gets whether the session is there and its keep-alive has not found the controller lost.</summary>
        public bool IsOpen => Session != null && Session.KeepAliveState;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }
    }
}
