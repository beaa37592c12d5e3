/*
 * Builds the engineering system once for the "Security" test collection. The constructor
 * initialises the SystemManager with its modules, registering the i500 add-in and the LD2
 * communication adapter through their module callbacks. It then starts an LD2 server from a text
 * description of sixteen drives plus one more device. Tests get a device from Connect. The static
 * Set, Get and Answer reach that device's objects through the ICommunication and
 * IConnectionManager services of the same SystemManager, so they only work after the constructor
 * has run. Answer runs on a worker task, so a test can start a command while the task plays the
 * firmware's reply.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EngineeringDevice.Tests;
using Lanrovel.AddIn.EASYStarter.DeviceI500;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations;
using Lanrovel.Implementations.AddInManagement;
using Lanrovel.Implementations.ApplicationController;
using Lanrovel.Implementations.ApplicationLogic;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Navigator;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.ParameterStateManager;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Implementations.Safety;
using Lanrovel.Model.Device;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The engineering system with the modules the Maintenance Tool's start adds for the security
    /// parts (the i500 add-in registered), and the LD2 server with one i500 drive per test case.
    /// </summary>
    public sealed class SecuritySystem : IDisposable
    {
        public SecuritySystem()
        {
            // Every module is added before InitializeModules runs, and the i500 add-in and LD2
            // adapter are handed over through callbacks of the AddInManager and Communication
            // modules.
            SystemManager.Initialize(null)
                .Add(new AddInManagerModule(manager => manager.RegisterAddIn(new DeviceI500EASYStarterAddIn())))
                .Add(new ApplicationControllerModule())
                .Add(new ApplicationLogicModule())
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2())))
                .Add(new ConnectionManagerModule())
                .Add(new DeviceModule(null))
                .Add(new NavigatorModule())
                .Add(new ParameterModule())
                .Add(new ParameterStateManagerModule())
                .Add(new ProjectManagerModule())
                .Add(new SafetyModule())
                .Add(new SecurityModule())
                .InitializeModules();
            // The description has one "device" block per drive from Drive(1) to Drive(16),
            // followed by an extra device at node 99 that holds only object 0x1008. For example,
            // Drive(3) starts with "device 10.0.0.8.1.3:1".
            this.Server = new Ld2Device(string.Concat(Enumerable.Range(1, 16).Select(Drive)) + "device 10.0.0.8.1.99:1\nparam 0x1008 0 String IOFW51AR10\n");
        }

        public Ld2Device Server { get; }

        /// <summary>The i500 drive number n (1 to 16) at 10.0.0.8.1.n:1, online.</summary>
        public IDevice Connect(int n) => this.Server.Connect(Address(n));

        /// <summary>
        /// Only the server is disposed here, after the last test of the collection.
        /// </summary>
        public void Dispose()
        {
            this.Server.Dispose();
        }

        /// <summary>Sets an object of the device as its firmware would.</summary>
        public static void Set(IDevice device, int index, int subIndex, ItemDataType type, object value)
        {
            var communication = SystemManager.GetService<ICommunication>();
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(device);
            // The device's connection supplies the channel and the item definition for index,
            // subIndex and type. The write must report no error, or the test fails right here.
            Assert.False(communication.Write(connection.Channel, communication.CreateItemDefinitionByIndex(connection, index, subIndex, type).ResultObject, value).HasError);
        }

        public static object Get(IDevice device, int index, int subIndex, ItemDataType type)
        {
            var communication = SystemManager.GetService<ICommunication>();
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(device);
            // Unlike Set, this does not check the read's error flag; the caller gets ResultObject
            // as it is.
            return communication.Read(connection.Channel, communication.CreateItemDefinitionByIndex(connection, index, subIndex, type).ResultObject).ResultObject;
        }

        /// <summary>Plays the device's firmware: once the command object holds the command, it holds the answer.</summary>
        public static Task Answer(IDevice device, int index, int subIndex, byte command, byte answer)
        {
            // The work runs on a pool thread, so the caller can trigger the command on its own
            // thread and then await the returned task.
            return Task.Run(() =>
            {
                // Polls the byte every 50 ms, at most 100 times, which is about five seconds. If
                // the loop runs out of tries without seeing the command, the answer is still
                // written.
                for (int i = 0; i < 100 && Convert.ToByte(Get(device, index, subIndex, ItemDataType.Byte), CultureInfo.InvariantCulture) != command; i++)
                {
                    Thread.Sleep(50);
                }

                Set(device, index, subIndex, ItemDataType.Byte, answer);
            });
        }

        /// <summary>
        /// Address(12) gives "10.0.0.8.1.12:1", the same string Drive uses, so Connect(n) reaches
        /// the device that Drive(n) describes.
        /// </summary>
        private static string Address(int n) => "10.0.0.8.1." + n + ":1";

        /// <summary>
        /// Each "param" line gives index, subindex, type name and start value. The verbatim string
        /// supplies the line breaks, so concatenated drives keep one entry per line.
        /// </summary>
        private static string Drive(int n) => "device " + Address(n) + @"
param 0x1008 0 String IOFW51AR10
param 0x5905 1 String none
param 0x5905 2 Byte 0
param 0x5905 3 UInt32 7
param 0x5905 4 String Service
param 0x5905 10 Byte 2
param 0x5905 11 Byte 0
param 0x5905 12 Byte 0
param 0x2022 52 Byte 0
";
    }

    /// <summary>
    /// xUnit creates one SecuritySystem for every test class marked with the "Security" collection
    /// and disposes it after them. Those classes therefore share one server and do not run in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Security")]
    public sealed class SecurityCollection : ICollectionFixture<SecuritySystem>
    {
    }
}
