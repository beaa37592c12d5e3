/*
 * Runs DeviceReplacer.RefreshDevice on a connected device and checks what remains. The old device
 * is gone from the device manager, and a newly identified one takes its place: online, inside the
 * project's online folder and holding the old device link. When the type the device now reports
 * has no description, an unidentified device is left instead.
 */
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Engineering.Security.Gui;
using Lanrovel.Model.Device;
using Lanrovel.Model.ProjectManager;
using Xunit;

namespace Security.Tests
{
    /// <summary>Job 5: a device replaced after a security change: disconnected, deleted, identified anew and inserted again.</summary>
    [Collection("Security")]
    public class DeviceReplacerTests
    {
        private readonly SecuritySystem system;

        public DeviceReplacerTests(SecuritySystem system)
        {
            this.system = system;
        }

        private static IProjectManager Project => SystemManager.GetService<IProjectManager>();

        [Fact]
        public void TheDeviceIsReplacedByTheOneIdentifiedAnewInTheOnlineFolderWithItsLink()
        {
            IDevice device = this.system.Connect(12);
            var devices = SystemManager.GetService<IDeviceManager>();
            IDevice projectDevice = devices.CreateDevice("IOFW51AR10");
            var links = SystemManager.GetService<IDeviceLinks>();
            // The link from a project device lets the test find the replacement afterwards through
            // GetLinkedDevice.
            links.AddDeviceLink(projectDevice, device, false);

            Ui.Run(() => new DeviceReplacer().RefreshDevice(device));

            IDevice replacement = links.GetLinkedDevice(projectDevice);
            Assert.NotSame(device, replacement);
            Assert.DoesNotContain(device, devices.Devices);
            Assert.Contains(replacement, devices.Devices);
            Assert.Equal(ConnectionState.Online, SystemManager.GetService<IConnectionManager>().GetConnectionState(replacement));
            // The current project holds exactly one online folder, and the replacement sits
            // directly in it.
            IOnlineFolder folder = Project.GetElementsByType<IOnlineFolder>(Project.CurrentProject, false).Single();
            Assert.Equal("Online devices", folder.Name);
            Assert.Contains(replacement, Project.GetElementsByType<IDevice>(folder, false));
        }

        [Fact]
        public void ADeviceOfATypeWithoutDescriptionComesBackUnidentified()
        {
            // This device is connected on the server by its address string rather than by a drive
            // number. 0x1008:0 is then overwritten so that the next identification reads the new
            // type string.
            IDevice device = this.system.Server.Connect("10.0.0.8.1.99:1");
            // The device at the address is now one of a type without description.
            SecuritySystem.Set(device, 0x1008, 0, ItemDataType.String, "XYZ1");

            Ui.Run(() => new DeviceReplacer().RefreshDevice(device));

            Assert.DoesNotContain(device, SystemManager.GetService<IDeviceManager>().Devices);
            Assert.Single(Project.GetElementsByType<IUnidentifiedDevice>(Project.CurrentProject, false));
        }
    }
}
