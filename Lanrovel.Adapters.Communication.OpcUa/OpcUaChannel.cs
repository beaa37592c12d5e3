using Lanrovel.Implementations.Communication;
using Softing.Opc.Ua.Client;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// The channel to controllers over OPC UA. Open, it holds the client application that the
    /// sessions of its connections are made with; a controller's certificate that the trusted store
    /// does not hold is handed to the <see cref="ChannelBase{TConnection}.CertificateValidating"/> handlers.
    /// Without credentials a connection logs in as the controller's default user.
    /// </summary>
    public class OpcUaChannel : ChannelBase<OpcUaConnection>
    {
        public const string ChannelName = "EASY OPC UA";

        public OpcUaChannel(CommunicationAdapterOpcUa communicationAdapter)
            : base(communicationAdapter)
        {
        }

        /// <inheritdoc />
        public override string Id => ChannelName;

        /// <inheritdoc />
        public override string Name => ChannelName;

        /// <summary>Gets or sets the client application; null while the channel is closed.</summary>
        public UaApplication Application { get; set; }

        /// <inheritdoc />
        public override bool IsOpen => Application != null;

        /// <inheritdoc />
        public override bool RequiresAuthentication => true;

        /// <inheritdoc />
        protected override OpcUaConnection NewConnection(string id) => new OpcUaConnection(this, id);

        /// <inheritdoc />
        protected override string IdOf(OpcUaConnection connection) => connection.Id;
    }
}
