/*
 * Drives the toolbar's commands against devices reached through the shared maintenance system.
 * Each command runs on the device chosen in a fresh work area, and the test checks the result by
 * reading a parameter code. Run needs the work area's selection to reach the navigator, because
 * Run reads the device from there. Some results are written with a delay, so Eventually polls for
 * them. The tests also cover the Insert shortcut, which adds the devices found online, and the
 * import and export commands on the simulated 8400.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lanrovel.Adapters.Communication.Simulation;
using Lanrovel.EASYStarter.Commands;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Navigator.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Gui.CommonDialogs;
using Lanrovel.MaintenanceTool;
using Lanrovel.Model.Device;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace MaintenanceTool.Tests
{
    /// <summary>
    /// The tests share one MaintenanceSystem through this collection, and xUnit does not run tests
    /// of one collection in parallel. The project and services are therefore shared, so a test that
    /// adds devices has to remove them.
    /// </summary>
    [Collection(nameof(MaintenanceSystem))]
    public class DeviceCommandTests
    {
        private readonly MaintenanceSystem system;

        public DeviceCommandTests(MaintenanceSystem system)
        {
            this.system = system;
        }

        private static IParameterManager Parameters => SystemManager.GetService<IParameterManager>();

        [Fact]
        public void TheToolbarsCommandsReachTheDriveSelectedInTheDeviceList()
        {
            var toolbar = new MainToolbarViewModel();
            IDevice drive = this.system.Server.Connect(MaintenanceSystem.Drive);
            Select(drive);
            // Each command is checked through the code it changes: 40 for the inverter, 130 for
            // the PLC and 180 for optical tracking. Optical tracking runs twice, so the value
            // first turns to 1 and then back to 0.
            Assert.Equal((byte)0, Run(toolbar.EnableInverterCommand, 40));
            Assert.Equal((byte)1, Run(toolbar.InhibitInverterCommand, 40));
            Assert.Equal((byte)1, Run(toolbar.RunPlcCommand, 130));
            Assert.Equal((byte)0, Run(toolbar.StopPlcCommand, 130));
            Assert.Equal((byte)1, Run(toolbar.OpticalTrackingCommand, 180));
            Assert.Equal((byte)0, Run(toolbar.OpticalTrackingCommand, 180));
            // The save is not seen at once, so code 2/1 is polled instead of being read straight
            // after the command.
            Run(toolbar.SaveParameterSetCommand, 2, 1);
            Assert.True(Eventually(() => Equals((byte)1, Read(drive, 2, 1))));
            Assert.False(toolbar.UploadCommand.CanExecute(null));

            IDevice highLine = this.system.Server.Connect(MaintenanceSystem.HighLine);
            Select(highLine);
            Assert.Equal((byte)1, Run(toolbar.ResetErrorCommand, 2, 19));
            Assert.False(toolbar.DownloadCommand.CanExecute(null));
            toolbar.UploadCommand.Execute(null);
            // After the upload, the project device linked to the HighLine holds the values read
            // from the drive, including 3000 at code 11.
            IDevice projectDevice = SystemManager.GetService<IDeviceLinks>().GetLinkedDevice(highLine);
            Assert.Equal((ushort)3000, Read(projectDevice, 11));
            // The change goes only to the project device. Run then reads code 11 from the selected
            // HighLine, so 2000 there proves the download wrote it to the device.
            Parameters.Write(Parameters.CreateParameterValue(Parameters.GetParameter(projectDevice, new CodeId(11)), 2000));
            Assert.Equal((ushort)2000, Run(toolbar.DownloadCommand, 11));
            Run(toolbar.ResetDeviceCommand, 2, 1);
            Assert.True(Eventually(() => Equals((byte)1, Read(highLine, 2, 1))));
            Assert.True(toolbar.ImportCommand.CanExecute(null));

            // The devices found online join the project once, however often Insert is pressed: the
            // simulated 8400 line with its type and description, not the HighLine the scan finds again.
            Assert.True(toolbar.HandleShortcut(Keys.Insert));
            // A second Insert still counts as handled, but the assertions below show that it added
            // no device again.
            Assert.True(toolbar.HandleShortcut(Keys.Insert));
            var connections = SystemManager.GetService<IConnectionManager>();
            Assert.Single(SystemManager.GetService<IDeviceManager>().Devices, found => connections.GetConnection(found)?.Channel.Name == "SOLTANO.Simulation");
            Assert.Equal(2, SystemManager.GetService<IDeviceManager>().Devices.Count(found => connections.GetConnection(found)?.Channel.Name == "EASY ADS EtherCAT"));
            // The simulated device is found by its connection id, sim-1, and not by its type.
            IDevice simulated = SystemManager.GetService<IDeviceManager>().Devices.Single(found => (connections.GetConnection(found) as SimulationConnection)?.Id == "sim-1");
            Assert.Equal("E84AFGHC", simulated.ToString());
            Assert.Equal("8400 HighLine C", SystemManager.GetService<IDescriptionManager>().GetDescription(simulated).Name);
        }

        [Fact]
        public void ImportAndExportRunOnAn8400WhileTheSimulationListsA9400()
        {
            var toolbar = new MainToolbarViewModel();
            var devices = SystemManager.GetService<IDeviceManager>();
            var connections = SystemManager.GetService<IConnectionManager>();
            var before = devices.Devices.ToList();
            // The simulation lists a 9400 as well, but no device with an E94 type may join the
            // project.
            Assert.True(toolbar.HandleShortcut(Keys.Insert));
            Assert.DoesNotContain(devices.Devices, found => found.ToString().StartsWith("E94", StringComparison.Ordinal));
            Select(devices.Devices.Single(found => (connections.GetConnection(found) as SimulationConnection)?.Id == "sim-1"));

            // The user cancels the choice of the other device that each command offers.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // A Windows Forms timer ticks through the thread's message loop, which a modal
                // dialog runs. Every 100 ms it closes any open DeviceSelectionForm with Cancel, so
                // Execute returns instead of waiting for a user.
                timer.Tick += (sender, e) => System.Windows.Forms.Application.OpenForms.OfType<DeviceSelectionForm>().ToList().ForEach(form => form.DialogResult = System.Windows.Forms.DialogResult.Cancel);
                timer.Start();
                foreach (CommandBase command in new CommandBase[] { toolbar.ImportCommand, toolbar.ExportCommand })
                {
                    Assert.True(command.CanExecute(null), command.GetType().Name);
                    command.Execute(null);
                }
            }

            // Only the devices of the other tests stay in the project.
            devices.Devices.Except(before).ToList().ForEach(devices.DeleteDevice);
        }

        /// <summary>Selects the device in the window's device list, which lists it.</summary>
        private static void Select(IDevice device)
        {
            // Refresh fills the device list, and the device has to be in it before it can be
            // selected.
            var workArea = new WorkAreaViewModel();
            workArea.Refresh();
            Assert.Contains(device, workArea.Devices);
            workArea.SelectedDevice = device;
        }

        /// <summary>Runs the command on the selected device, which it can, and reads the code of the device then.</summary>
        private static object Run(CommandBase command, int code, int subCode = 0)
        {
            Assert.True(command.CanExecute(null), command.GetType().Name);
            command.Execute(null);
            // The device is taken from the navigator, not from the argument. If selecting in the
            // work area did not reach the navigator, the cast would give null.
            return Read(SystemManager.GetService<INavigator>().SelectedElement as IDevice, code, subCode);
        }

        private static object Read(IDevice device, int code, int subCode = 0) =>
            Parameters.Read(Parameters.GetParameter(device, new CodeId(code, subCode))).ParameterValue?.Value;

        /// <summary>Whether the condition holds within 10 s.</summary>
        private static bool Eventually(Func<bool> condition)
        {
            // The condition is polled every 100 ms for up to 10 s. It is checked once more after
            // the loop, so a condition that turns true at the end still counts.
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
