using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.SOLTANO
{
    /// <summary>
    /// Connection to one device of a <see cref="SoltanoChannel"/>; its id is the device's address
    /// on the driver and its handle the service's.
    /// </summary>
    public class SoltanoConnection : IConnection
    {
        public SoltanoConnection(SoltanoChannel channel, string id)
        {
            Channel = channel;
            Id = id;
        }

        /// <summary>Gets the device's address on the driver.</summary>
        public string Id { get; }

        /// <summary>Gets or sets the service's handle of the open connection.</summary>
        public uint Handle { get; set; }

        /// <inheritdoc />
        public IChannel Channel { get; }

        /// <inheritdoc />
        public bool IsOpen => Handle != 0;

        /// <inheritdoc />
        public Credentials Credentials { get; set; }
    }
}
