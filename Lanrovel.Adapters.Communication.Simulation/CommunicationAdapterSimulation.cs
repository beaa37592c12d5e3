using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrovel.Adapters.Communication.SOLTANO;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Implementations.Communication;
using Soltano.Driver.Contracts;
using Soltano.Driver.Simulation;

namespace Lanrovel.Adapters.Communication.Simulation
{
    /// <summary>
    /// Implementation of <see cref="ICommunicationAdapter"/> over the Soltano simulation driver in
    /// process: the driver is the one channel, its simulated devices the connections, their
    /// parameters the item definitions. Without a configuration file of its own the driver takes
    /// its devices from SoltanoSimulationConfig.csv in <see cref="ConfigDirectory"/>. Items are read
    /// and written when asked; the simulated values are not monitored.
    /// </summary>
    public class CommunicationAdapterSimulation : CommunicationAdapterBase
    {
        /// <summary>A code's parameter index is this value less the code.</summary>
        private const int CodeBase = 0x5FFF;

        /// <summary>The device name (0x1008:0), by which a device gives its type.</summary>
        private const int DeviceName = 0x1008;

        /// <summary>The code at which the driver simulates the device's type (an 8400's is an E84…).</summary>
        private const int DeviceTypeCode = 200;

        private readonly ITracing tracing;
        private readonly SimulationChannel channel;

        public CommunicationAdapterSimulation()
        {
            tracing = SystemManager.GetTracing(this);
            channel = new SimulationChannel(this, new SimulationDriver(null));
        }

        /// <inheritdoc />
        public override event EventHandler<ChannelEventArgs> ChannelStateChanged;

        /// <inheritdoc />
        public override event EventHandler<OnDataChangeEventArgs> OnDataChange;

        /// <summary>Gets or sets the folder of the simulation's configuration.</summary>
        public DirectoryInfo ConfigDirectory { get; set; }

        /// <summary>The simulation driver's channel.</summary>
        public override ReadOnlyCollection<IChannel> SearchAvailableChannels() => new ReadOnlyCollection<IChannel>(new IChannel[] { channel });

        /// <summary>Initializes a driver for the channel; a driver that fails gives the error.</summary>
        public override IResult<IChannel, bool> Open(IChannel channel)
        {
            var simulationChannel = Cast(channel);
            if (!simulationChannel.IsOpen)
            {
                var driver = new SimulationDriver(ConfigDirectory);
                try
                {
                    driver.InitLog();
                    var result = driver.Initialize();
                    if (result.Failed)
                    {
                        return new Result<IChannel, bool>(channel, false, result);
                    }
                }
                catch (Exception e)
                {
                    // A missing or unreadable device list ends the driver's initialization.
                    tracing.Exception(e);
                    return new Result<IChannel, bool>(channel, false, e.Message);
                }

                simulationChannel.Driver = driver;
                ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
            }

            return new Result<IChannel, bool>(channel, true);
        }

        /// <inheritdoc />
        public override void Close(IChannel channel)
        {
            var simulationChannel = Cast(channel);
            if (!simulationChannel.IsOpen)
            {
                return;
            }

            foreach (var connection in simulationChannel.Connections.Where(known => known.IsOpen).ToList())
            {
                Close(connection);
            }

            simulationChannel.Driver.Shutdown();
            simulationChannel.Driver = null;
            simulationChannel.RaiseClosed();
            ChannelStateChanged?.Invoke(this, new ChannelEventArgs(channel));
        }

        /// <summary>The simulated devices the driver's scan finds.</summary>
        public override ReadOnlyCollection<IConnection> SearchAvailableConnections(IChannel channel)
        {
            var simulationChannel = Cast(channel);
            var scan = Driver(simulationChannel).Scan(simulationChannel.ScanPath);
            return new ReadOnlyCollection<IConnection>(scan.AvailableConnections.Select(simulationChannel.GetConnection));
        }

        /// <inheritdoc />
        public override IResult<IChannel, IConnection> CreateConnection(IChannel channel, string connectionId) =>
            new Result<IChannel, IConnection>(channel, Cast(channel).GetConnection(connectionId));

        /// <inheritdoc />
        public override IResult<IConnection, bool> Open(IConnection connection)
        {
            var simulationConnection = Cast(connection);
            if (!simulationConnection.IsOpen)
            {
                var result = Driver((SimulationChannel)connection.Channel).Connect(simulationConnection.Id);
                if (result.Failed)
                {
                    return new Result<IConnection, bool>(connection, false, result);
                }

                simulationConnection.IsOpen = true;
            }

            return new Result<IConnection, bool>(connection, true);
        }

        /// <inheritdoc />
        public override void Close(IConnection connection)
        {
            var simulationConnection = Cast(connection);
            if (simulationConnection.IsOpen)
            {
                ((SimulationChannel)connection.Channel).Driver?.Disconnect(simulationConnection.Id);
                simulationConnection.IsOpen = false;
            }

            connection.Channel.RemoveConnection(connection);
        }

        /// <summary>The devices of the driver's extended scan; none where the driver offers no such scan.</summary>
        public override ReadOnlyCollection<IDictionary<string, object>> ScanExtended(IChannel channel)
        {
            var simulationChannel = Cast(channel);
            var scan = Driver(simulationChannel).ScanExtended(simulationChannel.ScanPath);
            return new ReadOnlyCollection<IDictionary<string, object>>(
                scan.Failed ? Enumerable.Empty<IDictionary<string, object>>() : scan.ScanResultsPerDevice.Select(device => (IDictionary<string, object>)device.Items.ToDictionary(setting => setting.Key, setting => (object)setting.Value)));
        }

        /// <inheritdoc />
        public override bool ConfigureDevice(IChannel channel, IDictionary<string, object> configureRequest) =>
            Driver(Cast(channel)).ConfigureDevice(configureRequest).Success;

        /// <inheritdoc />
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByCode(IConnection connection, int code, int subCode, ItemDataType itemDataType, int byteLength) =>
            CreateItemDefinitionByIndex(connection, CodeBase - code, subCode, itemDataType, byteLength);

        /// <inheritdoc />
        public override IResult<IConnection, IItemDefinition> CreateItemDefinitionByIndex(IConnection connection, int index, int subIndex, ItemDataType itemDataType, int byteLength)
        {
            if (!CommunicationAdapterSoltano.DataTypes.TryGetValue(itemDataType, out var dataType))
            {
                return new Result<IConnection, IItemDefinition>(connection, null, $"The simulation driver has no data type for {itemDataType}");
            }

            if (index == DeviceName && subIndex == 0)
            {
                index = CodeBase - DeviceTypeCode;
            }

            return new Result<IConnection, IItemDefinition>(connection, new SimulationItemDefinition(Cast(connection), (ushort)index, (byte)subIndex, itemDataType, (ushort)dataType));
        }

        /// <inheritdoc />
        public override IResult<IItemDefinition, IItem> AddItem(IChannel channel, IItemDefinition itemDefinition) =>
            new Result<IItemDefinition, IItem>(itemDefinition, new SimulationItem(Cast(itemDefinition)));

        /// <inheritdoc />
        public override IResult<IItem, bool> RemoveItem(IChannel channel, IItem item) => new Result<IItem, bool>(item, true);

        /// <inheritdoc />
        public override IResult<IItemDefinition, object> Read(IChannel channel, IItemDefinition itemDefinition)
        {
            var result = Driver(Cast(channel)).ReadParameter(Cast(itemDefinition).Parameter);
            return new Result<IItemDefinition, object>(itemDefinition, result.Value, result.Success ? null : result);
        }

        /// <inheritdoc />
        public override IResult<IItem, object> Read(IChannel channel, IItem item)
        {
            var result = Read(channel, Cast(item).ItemDefinition);
            return new Result<IItem, object>(item, result.ResultObject, result.ErrorObject);
        }

        /// <inheritdoc />
        public override IResult<IItemDefinition, bool> Write(IChannel channel, IItemDefinition itemDefinition, object value)
        {
            var result = Driver(Cast(channel)).WriteParameter(new DrvWriteParameterRequest(Cast(itemDefinition).Parameter, value));
            return new Result<IItemDefinition, bool>(itemDefinition, result.Success, result.Success ? null : result);
        }

        /// <inheritdoc />
        public override IResult<IItem, bool> Write(IChannel channel, IItem item, object value)
        {
            var result = Write(channel, Cast(item).ItemDefinition, value);
            return new Result<IItem, bool>(item, result.ResultObject, result.ErrorObject);
        }

        /// <summary>Nothing to suspend: the values are not monitored.</summary>
        public override void SuspendDataChange()
        {
        }

        /// <summary>Nothing to resume: the values are not monitored.</summary>
        public override void ResumeDataChange()
        {
        }

        /// <inheritdoc />
        public override void ShutDown() => Close(channel);

        /// <summary>Null: the simulated devices have no files.</summary>
        public override IDeviceFileServicesAdapter GetDeviceFileServicesAdapter(IConnection connection) => null;

        private static SimulationChannel Cast(IChannel channel) =>
            channel as SimulationChannel ?? throw new ArgumentException("Invalid channel type!", nameof(channel));

        private static SimulationConnection Cast(IConnection connection) =>
            connection as SimulationConnection ?? throw new ArgumentException("Invalid connection type!", nameof(connection));

        private static SimulationItemDefinition Cast(IItemDefinition itemDefinition) =>
            itemDefinition as SimulationItemDefinition ?? throw new ArgumentException("Invalid item definition type!", nameof(itemDefinition));

        private static SimulationItem Cast(IItem item) =>
            item as SimulationItem ?? throw new ArgumentException("Invalid item type!", nameof(item));

        private static IDriver Driver(SimulationChannel channel) =>
            channel.Driver ?? throw new InvalidOperationException("The simulation channel is not open");

        /// <summary>
        /// The simulation driver whose defaults, taken when it finds no configuration file of its
        /// own, look for the device list in the configuration folder.
        /// </summary>
        private sealed class SimulationDriver : DriverSimulation
        {
            private readonly DirectoryInfo configDirectory;

            public SimulationDriver(DirectoryInfo configDirectory)
            {
                this.configDirectory = configDirectory;
            }

            protected override void DefaultConfig()
            {
                base.DefaultConfig();
                if (configDirectory != null)
                {
                    InsertDefaultConfigItem("Path", configDirectory.FullName);
                }
            }
        }
    }
}
