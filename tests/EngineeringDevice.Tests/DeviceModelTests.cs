/*
 * Checks the device model services after EngineeringSystem.Start. This covers how a device type
 * finds its description, the LXD model, object list, slots and modules built from that
 * description, how strategies are resolved, which host sees a safety option, and how the data
 * transfer manager runs a process. The nested Transfer and Handler classes are minimal
 * implementations that let the process test count executions and wait for every finish notice.
 */
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Lxd.Code;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Model.Device;
using Xunit;

namespace EngineeringDevice.Tests
{
    /// <summary>Descriptions, modules, strategies, transfers and safety option of devices, as the services give them.</summary>
    public class DeviceModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the system is started before every one of
        /// them.
        /// </summary>
        public DeviceModelTests()
        {
            EngineeringSystem.Start();
        }

        /// <summary>
        /// Fetched anew from the system manager on each use.
        /// </summary>
        private static IDeviceManager Devices => SystemManager.GetService<IDeviceManager>();

        [Fact]
        public void TheDescriptionOfATypeIsTheFileNamedAfterTheLongestStartOfItsEncodedType()
        {
            var descriptions = SystemManager.GetService<IDescriptionManager>();

            // TESTDRIVE-V2 falls back to the description of its longest matching start, TESTDRIVE;
            // TESTX matches only a shorter start, whose description is Test family; OTHER matches
            // none and gives null.
            Assert.Equal("Test drive", descriptions.GetDescription(Devices.CreateDevice("TESTDRIVE")).Name);
            Assert.Equal("Test drive", descriptions.GetDescription(Devices.CreateDevice("TESTDRIVE-V2")).Name);
            Assert.Equal("Test family", descriptions.GetDescription(Devices.CreateDevice("TESTX")).Name);
            Assert.Null(descriptions.GetDescription(Devices.CreateDevice("OTHER")));
        }

        [Fact]
        public void TheLxdModelAndTheSlotsComeFromTheDescription()
        {
            IDevice device = Devices.CreateDevice("TESTDRIVE");
            var lxdManager = SystemManager.GetService<ILxdDescriptionManager>();
            var modules = SystemManager.GetService<IDeviceModuleManager>();

            var lxd = lxdManager.GetLxd(device);
            // The encoded type, typed version and device family all come from the identity in the
            // LXD.
            Assert.Equal(("TESTDRIVE", "1.2", "Drive"), (lxd.Identity.LanrovelSoftwareIdentification.EncodedType, lxd.Identity.LanrovelSoftwareIdentification.TypedVersion.ToString(), lxd.Identity.DeviceFamily));
            // Error 0x00010001 is looked up by its number, and its text is held as CDATA.
            Assert.Equal("Overcurrent", lxd.ErrorList.Errors.Single(error => error.Number == 0x00010001).CDATA);
            // The group holds a single code, 9 with subcode 0, and a group absent from the LXD
            // gives null rather than an empty group.
            LXDCodeRef code = Assert.Single(lxd.ParameterGroupList.GetParameterGroup("MotorParameters").Codes);
            Assert.Equal((9, 0), (code.Number, code.SubCode));
            Assert.Null(lxd.ParameterGroupList.GetParameterGroup("PCCommunicationParameters"));
            Assert.Equal("0x0002", lxd.Identity.LanrovelSoftwareIdentification.ObjectValuePatterns.Single(pattern => pattern.Index == 0x2012 && pattern.SubIndex == 15).Pattern);

            // Here the LXD is fetched through the description instead of the device, and its
            // object list tells record, array and simple objects apart.
            var objects = lxdManager.GetLxd(SystemManager.GetService<IDescriptionManager>().GetDescription(device)).Device.ObjectList;
            Assert.True(objects.GetObject(0x5905).IsRecordObject);
            Assert.NotNull(objects.GetObject(0x5905).GetRecordSubObject(10));
            Assert.True(objects.GetObject(0x2003).IsArrayObject);
            // Array object 0x2003 has no sub-object 3, so the lookup gives null.
            Assert.Null(objects.GetObject(0x2003).GetArraySubObject(3));
            Assert.True(objects.GetObject(0x5FF6).IsSimpleObject);

            // The slots keep their order: MCI first, Safety second.
            Assert.Equal(new[] { ("MCI", "MCI8400"), ("Safety", "SM8400") }, modules.GetSlots(device).Select(slot => (slot.DisplayName, slot.Type)));
            IDeviceModule module = Assert.Single(modules.GetDeviceModules(device));
            Assert.Equal("Test module", module.DisplayName);
            Assert.Equal("MCI", modules.GetSlot(module).DisplayName);
            Assert.Equal("TESTMODULE", SystemManager.GetService<IDescriptionManager>().GetDescription(module).Identity.EncodedType);
            // The Safety slot holds no module, so GetDeviceModule answers null for it.
            Assert.Null(modules.GetDeviceModule(modules.GetSlots(device)[1]));
        }

        [Fact]
        public void AStrategyComesFromTheFirstRegistrarThatHasOneOfItsTypeForTheDevice()
        {
            var strategies = SystemManager.GetService<IDeviceStrategyManager>();
            IDevice device = Devices.CreateDevice("TESTDRIVE");

            // The cast fails unless the registrar yields a TestStrategy for this device.
            var strategy = (EngineeringSystem.TestStrategy)strategies.GetStrategy<EngineeringSystem.ITestStrategy>(device);

            Assert.Same(device, strategy.Device);
            Assert.Same(SystemManager.GetService<IParameterManager>(), strategy.ParameterManager);
            // Each call creates a new strategy instead of handing out a cached one.
            Assert.NotSame(strategy, strategies.GetStrategy<EngineeringSystem.ITestStrategy>(device));
            // A device that no registrar serves gets null.
            Assert.Null(strategies.GetStrategy<EngineeringSystem.ITestStrategy>(Devices.CreateDevice("TESTX")));
        }

        [Fact]
        public void TheSafetyOptionOfAModuleIsTheDevicesForItsHostOnly()
        {
            var safety = SystemManager.GetService<ISafetyManager>();

            // TESTDRIVE has a parameterised safety option for the Workbench host but not for
            // XDrive, and TESTX has none with the default host.
            Assert.True(safety.HasParameterisedSafetyOption(Devices.CreateDevice("TESTDRIVE"), HostApplication.Workbench));
            Assert.False(safety.HasParameterisedSafetyOption(Devices.CreateDevice("TESTDRIVE"), HostApplication.XDrive));
            Assert.False(safety.HasParameterisedSafetyOption(Devices.CreateDevice("TESTX")));
        }

        [Fact]
        public void AProcessRunsItsTransfersAndSucceedsOnlyWhenAllDo()
        {
            var manager = SystemManager.GetService<IDataTransferManager>();
            var handler = new Handler();
            ITransferProcess process = manager.CreateTransferProcess();
            // Three transfers are added: the second is sequential and the third fails.
            manager.Add(process, new Transfer(TransferState.Succeeded, false));
            manager.Add(process, new Transfer(TransferState.Succeeded, true));
            manager.Add(process, new Transfer(TransferState.Failed, false));

            manager.Start(process, handler);

            // Waits up to 10 seconds for three finish notices, so the handler's count must match
            // the number of transfers added.
            Assert.True(handler.AllFinished.Wait(10000));
            Assert.Equal(3, process.Transfers.Count(transfer => ((Transfer)transfer).Executed));
            // One failed transfer makes the whole process unsuccessful, even though all three ran.
            Assert.False(process.Successful);
        }

        /// <summary>
        /// Records that Execute ran, takes the given outcome as its state and reports finishing at
        /// once; Abort does nothing.
        /// </summary>
        private sealed class Transfer : ITransfer
        {
            private readonly TransferState outcome;

            public Transfer(TransferState outcome, bool isSequential)
            {
                this.outcome = outcome;
                this.IsSequential = isSequential;
            }

            public IDevice Device => null;

            public TransferState State { get; private set; }

            public bool IsSequential { get; }

            public bool Executed { get; private set; }

            public void Execute(ITransferMessageHandler messageHandler)
            {
                this.Executed = true;
                this.State = this.outcome;
                messageHandler.NotifyFinished(this);
            }

            public void Abort()
            {
            }
        }

        private sealed class Handler : ITransferMessageHandler
        {
            /// <summary>
            /// Starts at 3, one per transfer; NotifyFinished signals it and the test waits for
            /// zero, while a fourth signal would make CountdownEvent throw.
            /// </summary>
            public System.Threading.CountdownEvent AllFinished { get; } = new System.Threading.CountdownEvent(3);

            public void NotifyProgress(ITransfer transfer, int current, int maximum, string text)
            {
            }

            public void NotifyError(ITransfer transfer, string error)
            {
            }

            public void NotifyMessage(ITransfer transfer, string message, bool isWarning)
            {
            }

            public void NotifyFinished(ITransfer transfer)
            {
                this.AllFinished.Signal();
            }
        }
    }
}
