using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Certificates.Contracts;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Implementations.Communication;
using Lanrovel.OpcUaClient.Contracts;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;
using Opc.Ua;
using Softing.Opc.Ua.Client;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> over OPC UA: one channel, whose
    /// connections are sessions to controllers' Engineering Interface, and the controller's files
    /// through <see cref="OpcUaFileAdapter"/>. The certificate stores are the certificate manager's.
    /// Parameters are item definitions by index (by code: index = 0x5FFF - code), variable nodes that
    /// the Engineering Interface's parameter access makes; items (monitoring) are not offered.
    /// </summary>
    public class CommunicationAdapterOpcUa : CommunicationAdapterBase
    {
        private const string NoItems = "The OPC UA channel reads and writes parameters; it monitors no items";

        private const string AddPariNode = "AddPariNode";

        /// <summary>A code's parameter index is this value less the code.</summary>
        private const int CodeBase = 0x5FFF;

        /// <summary>The OPC UA built-in data type (node i=N of namespace 0) of each item data type the parameters take.</summary>
        private static readonly Dictionary<ItemDataType, uint> DataTypes = new Dictionary<ItemDataType, uint>
        {
            { ItemDataType.Bool, 1 }, { ItemDataType.SByte, 2 }, { ItemDataType.Byte, 3 }, { ItemDataType.Short, 4 }, { ItemDataType.UShort, 5 },
            { ItemDataType.Int, 6 }, { ItemDataType.UInt, 7 }, { ItemDataType.Long, 8 }, { ItemDataType.ULong, 9 }, { ItemDataType.Float, 10 },
            { ItemDataType.Double, 11 }, { ItemDataType.String, 12 }, { ItemDataType.DateTime, 13 },
        };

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

            // A session whose controller was lost is replaced, and the parameter nodes made over it with it.
            opcUaConnection.Session?.Dispose();
            opcUaConnection.Session = null;
            opcUaConnection.ItemDefinitions.Clear();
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

        /// <summary>
        /// Releases the parameter nodes made over the session, DeletePariNode with each node's id (a lost
        /// controller has lost them), and closes the session.
        /// </summary>
        public override void Close(IConnection connection)
        {
            var opcUaConnection = Cast(connection);
            foreach (var definition in opcUaConnection.ItemDefinitions.Values)
            {
                OpcUaFileAdapter.Run(connection, (session, methods) => CallParameters(opcUaConnection, "DeletePariNode", definition.Node));
            }

            opcUaConnection.ItemDefinitions.Clear();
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
            CreateItemDefinitionByIndex(connection, CodeBase - code, subCode, itemDataType, byteLength);

        /// <summary>
        /// The parameter's variable node, made by AddPariNode of the Parameter object of PM1 (the
        /// controller's own parameters, a connection without a device address) with the index (UInt16),
        /// subindex (Byte) and data type (the node id of an OPC UA built-in type), or of ETC1 with the
        /// device's address (String) before them; the method's output is the node's id. A definition
        /// made before over the session is given again.
        /// </summary>
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength)
        {
            var opcUaConnection = Cast(connection);
            if (!DataTypes.TryGetValue(itemDataType, out var dataType))
            {
                return new Result<IConnection, IItemDefinition>(connection, null, $"The controller's parameters have no data type for {itemDataType}");
            }

            var key = Tuple.Create(index, subIndex, itemDataType);
            if (!opcUaConnection.ItemDefinitions.TryGetValue(key, out var definition))
            {
                var arguments = new object[] { (ushort)index, (byte)subIndex, new NodeId(dataType, 0) };
                var address = opcUaConnection.Id.IndexOf('/');
                var added = OpcUaFileAdapter.Run(connection, (session, methods) => CallParameters(opcUaConnection, AddPariNode,
                    address < 0 ? arguments : new object[] { opcUaConnection.Id.Substring(address + 1) }.Concat(arguments).ToArray()));
                if (added.HasError)
                {
                    return new Result<IConnection, IItemDefinition>(connection, null, added.ErrorObject);
                }

                definition = new OpcUaItemDefinition(opcUaConnection, index, subIndex, itemDataType, (NodeId)added.ResultObject[0]);
                opcUaConnection.ItemDefinitions[key] = definition;
            }

            return new Result<IConnection, IItemDefinition>(connection, definition);
        }

        /// <inheritdoc />
        public override IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition) =>
            new Result<IItemDefinition, IItem>(itemDefinition, null, NoItems);

        /// <inheritdoc />
        public override IResult<IItem, bool> RemoveItem(IChannel channel, IItem item) => new Result<IItem, bool>(item, false, NoItems);

        /// <summary>Reads the value of the parameter's variable node.</summary>
        public override IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition)
        {
            var definition = Cast(itemDefinition);
            var read = OpcUaFileAdapter.Run(definition.Connection, (session, methods) =>
            {
                var value = session.Session.Read(new ReadValueId { NodeId = definition.Node, AttributeId = Attributes.Value });
                return StatusCode.IsBad(value.StatusCode) ? throw new ServiceResultException(value.StatusCode.Code) : value.Value;
            });
            return new Result<IItemDefinition, object>(itemDefinition, read.ResultObject, read.ErrorObject);
        }

        /// <inheritdoc />
        public override IResult<IItem, object> Read(IChannel channel, IItem item) => new Result<IItem, object>(item, null, NoItems);

        /// <summary>Writes the value, as the definition's type, to the parameter's variable node.</summary>
        public override IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value)
        {
            var definition = Cast(itemDefinition);
            var written = OpcUaFileAdapter.Run(definition.Connection, (session, methods) =>
            {
                var status = session.Session.Write(new WriteValue
                {
                    NodeId = definition.Node,
                    AttributeId = Attributes.Value,
                    Value = new DataValue { Value = ItemValues.ToItemType(value, definition.ItemDataType) },
                });
                return StatusCode.IsBad(status) ? throw new ServiceResultException(status.Code) : true;
            });
            return new Result<IItemDefinition, bool>(itemDefinition, written.ResultObject, written.ErrorObject);
        }

        /// <inheritdoc />
        public override IResult<IItem, bool> Write(IChannel channel, IItem item, object value) => new Result<IItem, bool>(item, false, NoItems);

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

        /// <summary>Calls the method (AddPariNode or DeletePariNode) of the connection's Parameter object, PM1's or ETC1's; a bad status throws.</summary>
        private static IList<object> CallParameters(OpcUaConnection connection, string name, params object[] arguments)
        {
            var session = connection.Session;
            var pm1 = !connection.Id.Contains("/");
            var method = name == AddPariNode
                ? (pm1 ? session.Pm1ParameterMethodAddPariNode : session.Etc1ParameterMethodAddPariNode)
                : (pm1 ? session.Pm1ParameterMethodDeletePariNode : session.Etc1ParameterMethodDeletePariNode);
            var status = new ClientMethod(session.Session, pm1 ? session.Pm1ParameterRoot : session.Etc1ParameterRoot, method, name).Call(arguments, out var outputs);
            return StatusCode.IsBad(status) ? throw new OpcUaMethodsException($"Call of method '{name}' failed with status code {status}.") : outputs;
        }

        private static OpcUaChannel Cast(IChannel channel) =>
            channel as OpcUaChannel ?? throw new ArgumentException("Invalid channel type!", nameof(channel));

        private static OpcUaConnection Cast(IConnection connection) =>
            connection as OpcUaConnection ?? throw new ArgumentException("Invalid connection type!", nameof(connection));

        private static OpcUaItemDefinition Cast(IItemDefinition itemDefinition) =>
            itemDefinition as OpcUaItemDefinition ?? throw new ArgumentException("Invalid item definition type!", nameof(itemDefinition));
    }
}
