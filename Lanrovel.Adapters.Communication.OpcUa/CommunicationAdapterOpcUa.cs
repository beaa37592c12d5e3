using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Certificates.Contracts;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Implementations.Communication;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;
using Opc.Ua;
using Softing.Opc.Ua.Client;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> over OPC UA: one channel, whose
    /// connections are sessions to controllers' Engineering Interface, and the controller's files
    /// through <see cref="OpcUaFileAdapter"/>. The certificate stores are the certificate manager's.
    /// The repository holds no parameter access over OPC UA: item definitions, items, reads and
    /// writes give an error.
    /// </summary>
    public class CommunicationAdapterOpcUa : CommunicationAdapterBase
    {
        private const string NoParameterAccess = "The OPC UA channel reaches the controller's files, not its parameters";

        private readonly ICertificatesManager certificatesManager;
        private readonly OpcUaChannel channel;
        private readonly OpcUaFileAdapter fileAdapter = new OpcUaFileAdapter();
        private readonly ILog logger = LogManager.GetLogger(typeof(CommunicationAdapterOpcUa));

        public CommunicationAdapterOpcUa(ICertificatesManager certificatesManager)
        {
            this.certificatesManager = certificatesManager;
            channel = new OpcUaChannel(this);
        }

        /// <inheritdoc />
        public override event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public override event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <inheritdoc />
        public override ReadOnlyCollection<IChannel> SearchAvailableChannels() => new ReadOnlyCollection<IChannel>(new IChannel[] { channel });

        /// <summary>Makes the client application, whose certificate stores are the certificate manager's.</summary>
        public override IResult<IChannel, bool> Open(IChannel channel)
        {
            var opcUaChannel = Cast(channel);
            if (!opcUaChannel.IsOpen)
            {
                opcUaChannel.Application = new UaApplication(new ApplicationConfiguration
                {
                    ApplicationUri = "urn:Lanrovel:Engineering",
                    SecurityConfiguration = new SecurityConfiguration
                    {
                        TrustedIssuerCertificates = new CertificateStoreIdentifier { StorePath = certificatesManager.TrustedCertificatesPath },
                        RejectedCertificateStore = new CertificateStoreIdentifier { StorePath = certificatesManager.RejectedCertificatesPath },
                    },
                });
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
            }

            return new Result<IChannel, bool>(channel, true);
        }

        /// <inheritdoc />
        public override void Close(IChannel channel)
        {
            var opcUaChannel = Cast(channel);
            if (opcUaChannel.IsOpen)
            {
                opcUaChannel.Connections.ToList().ForEach(Close);
                opcUaChannel.Application = null;
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
            }
        }

        /// <summary>None: controllers are not searched; a connection is made by the controller's address.</summary>
        public override ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel) => new ReadOnlyCollection<IConnection>(new IConnection[0]);

        /// <inheritdoc />
        public override IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) =>
            new Result<IChannel, IConnection>(channel, Cast(channel).GetConnection(connectionId));

        /// <summary>
        /// Opens a session to the controller, with the connection's credentials or else the
        /// controller's default login; a failure gives the session's <see cref="OpcUaClient.Errors.OpcUaError"/>.
        /// </summary>
        public override IResult<IConnection, bool> Open(IConnection connection)
        {
            var opcUaConnection = Cast(connection);
            var opcUaChannel = (OpcUaChannel)opcUaConnection.Channel;
            if (opcUaConnection.IsOpen)
            {
                return new Result<IConnection, bool>(connection, true);
            }

            if (!opcUaChannel.IsOpen)
            {
                return new Result<IConnection, bool>(connection, false, "The channel is closed");
            }

            // A session whose controller was lost is replaced.
            opcUaConnection.Session?.Dispose();
            opcUaConnection.Session = null;
            var credentials = opcUaConnection.Credentials;
            var identity = string.IsNullOrEmpty(credentials?.Username)
                ? ControllerEngineeringInterface.DefaultUserIdentity
                : new UserIdentity(credentials.Username, credentials.Password ?? string.Empty);
            var purpose = opcUaConnection.Id.Contains("/") ? SessionPurpose.Ecat : SessionPurpose.Device;
            var session = new ControllerSession(purpose, opcUaChannel.Application, opcUaConnection.Id, identity, logger,
                args => args.IsTrusted = opcUaChannel.IsTrusted(args.Certificate));
            if (session.Error != null)
            {
                session.Dispose();
                return new Result<IConnection, bool>(connection, false, session.Error);
            }

            session.BrowseEngineeringInterfaceModel();
            opcUaConnection.Session = session;
            return new Result<IConnection, bool>(connection, true);
        }

        /// <inheritdoc />
        public override void Close(IConnection connection)
        {
            var opcUaConnection = Cast(connection);
            opcUaConnection.Session?.Dispose();
            opcUaConnection.Session = null;
            opcUaConnection.Channel.RemoveConnection(connection);
        }

        /// <summary>None: controllers are not searched.</summary>
        public override ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel) => new ReadOnlyCollection<IDictionary<string, object>>(new IDictionary<string, object>[0]);

        /// <summary>False: controllers are not configured over this channel.</summary>
        public override bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest) => false;

        /// <inheritdoc />
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength) =>
            new Result<IConnection, IItemDefinition>(connection, null, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength) =>
            new Result<IConnection, IItemDefinition>(connection, null, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition) =>
            new Result<IItemDefinition, IItem>(itemDefinition, null, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IItem, bool> RemoveItem(IChannel channel, IItem item) => new Result<IItem, bool>(item, false, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition) =>
            new Result<IItemDefinition, object>(itemDefinition, null, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IItem, object> Read(IChannel channel, IItem item) => new Result<IItem, object>(item, null, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value) =>
            new Result<IItemDefinition, bool>(itemDefinition, false, NoParameterAccess);

        /// <inheritdoc />
        public override IResult<IItem, bool> Write(IChannel channel, IItem item, object value) => new Result<IItem, bool>(item, false, NoParameterAccess);

        /// <summary>Nothing to suspend: the channel reports no data changes.</summary>
        public override void SuspendDataChange()
        {
        }

        /// <summary>Nothing to resume: the channel reports no data changes.</summary>
        public override void ResumeDataChange()
        {
        }

        /// <inheritdoc />
        public override void ShutDown() => Close(channel);

        /// <inheritdoc />
        public override IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection) => connection is OpcUaConnection ? fileAdapter : null;

        private static OpcUaChannel Cast(IChannel channel) =>
            channel as OpcUaChannel ?? throw new ArgumentException("Invalid channel type!", nameof(channel));

        private static OpcUaConnection Cast(IConnection connection) =>
            connection as OpcUaConnection ?? throw new ArgumentException("Invalid connection type!", nameof(connection));
    }
}
