/*
 * Checks what the program's start has registered in SystemManager: framework services, the add-ins
 * in their order, function extensions, device strategy registrars and the simulation channel.
 * Private members are read by reflection, so renaming AddIns or registrars breaks these tests. The
 * second test registers adapters into a local Pool. It shows that the simulation adapter is added
 * only when a Simulation folder exists in the program folder, and that its ConfigDirectory points
 * at that folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lanrovel.Adapters.Communication.Simulation;
using Lanrovel.AddIn.Device8400;
using Lanrovel.AddIn.EASYStarter.DeviceI500;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.DialogsService.Contracts.Services;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.Engineering.ManualDeviceControl.StrategyLibrary;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Engineering.SliceIo.StrategyLibrary;
using Lanrovel.Gui.CompareParameterSet;
using Lanrovel.Gui.FunctionExtensions;
using Xunit;

namespace MaintenanceTool.Tests
{
    [Collection(nameof(MaintenanceSystem))]
    public class StartUpTests
    {
        [Fact]
        public void TheStartAddsItsModulesAddInsStrategiesAndTheSimulationAdapter()
        {
            // Modules of the framework, of 006 and of 028 have registered and started.
            Assert.NotNull(SystemManager.GetService<IDialogsService>());
            // Each service that resolves shows that its module registered it.
            Assert.NotNull(SystemManager.GetService<IFirmwareProvider>());
            Assert.NotNull(SystemManager.GetService<ISecurityService>());

            // The 39 add-ins in their order, each started: 012's and 026's hand out their function extensions.
            IList addIns = (IList)SystemManager.GetService<IAddInManager>().GetType().GetProperty("AddIns").GetValue(SystemManager.GetService<IAddInManager>());
            // AddIns is read by reflection because the interface does not expose it. The count and
            // the positions 2 and 10 fix the load order.
            Assert.Equal(39, addIns.Count);
            Assert.IsType<Device8400AddIn>(addIns[2]);
            Assert.IsType<DeviceI500EASYStarterAddIn>(addIns[10]);
            var deviceManager = SystemManager.GetService<IDeviceManager>();
            // The devices are created from type codes only, to ask which function strategy serves
            // them.
            Assert.NotNull(SystemManager.FunctionStrategyManager.GetFunctionStrategy<IImportDataFunctionExtension>(deviceManager.CreateDevice("E84AFGHC4001")));
            Assert.NotNull(SystemManager.FunctionStrategyManager.GetFunctionStrategy<ICompareParameterSetExtension>(deviceManager.CreateDevice("IOFW51AM")));

            // The base's registrars, then SliceIO's and the manual control's.
            var registrars = (IEnumerable<object>)SystemManager.GetService<IDeviceStrategyManager>().GetType().GetField("registrars", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(SystemManager.GetService<IDeviceStrategyManager>());
            // Only the last two registrars are compared, since the base's own registrars come
            // first in any number.
            Assert.Equal(new[] { typeof(DeviceStrategiesRegistrarSliceIo), typeof(DeviceStrategiesRegistrarMdc) }, registrars.Skip(registrars.Count() - 2).Select(registrar => registrar.GetType()));

            // The Simulation folder stands beside the program: the simulation driver is a channel.
            Assert.Contains(SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels(), channel => channel.Name == "SOLTANO.Simulation");
        }

        [Fact]
        public void TheSimulationAdapterIsRegisteredOnlyWhereItsFolderStands()
        {
            // A folder with no Simulation subfolder stands for a program folder without the
            // simulation.
            string without = Directory.CreateDirectory(Path.Combine(MaintenanceSystem.Folder, "Without")).FullName;
            var pool = new Pool();
            MaintenanceSystem.At(without).RegisterCommunicationAdapter(pool);
            Assert.DoesNotContain(pool.Adapters, adapter => adapter is CommunicationAdapterSimulation);

            Directory.CreateDirectory(Path.Combine(without, "Simulation"));
            // The same pool is used again; the first call added no simulation adapter, so Single
            // finds only this one.
            MaintenanceSystem.At(without).RegisterCommunicationAdapter(pool);
            Assert.Equal(Path.Combine(without, "Simulation"), pool.Adapters.OfType<CommunicationAdapterSimulation>().Single().ConfigDirectory.FullName);
        }

        /// <summary>Keeps the adapters registered.</summary>
        private sealed class Pool : ICommunicationAdapterPool
        {
            /// <summary>
            /// The adapters are collected in the order they register.
            /// </summary>
            public List<ICommunicationAdapter> Adapters { get; } = new List<ICommunicationAdapter>();

            public void Register(ICommunicationAdapter communicationAdapter) => this.Adapters.Add(communicationAdapter);

            /// <summary>
            /// This pool offers no channels, and ShutDown does nothing, since the test only
            /// inspects Register.
            /// </summary>
            public ReadOnlyCollection<IChannel> GetAvailableChannels() => new ReadOnlyCollection<IChannel>(new IChannel[0]);

            public void ShutDown()
            {
            }
        }
    }
}
