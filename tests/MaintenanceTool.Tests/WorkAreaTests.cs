/*
 * Shows that the work area offers the pages the add-ins provide for the selected device, and that
 * choosing a page builds that page's control. The devices are connected through the shared server
 * and are deleted at the end, leaving the shared project as it was.
 */
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.MaintenanceTool;
using Lanrovel.Model.Device;
using Xunit;

namespace MaintenanceTool.Tests
{
    [Collection(nameof(MaintenanceSystem))]
    public class WorkAreaTests
    {
        private readonly MaintenanceSystem system;

        public WorkAreaTests(MaintenanceSystem system)
        {
            this.system = system;
        }

        [Fact]
        public void TheMonitorViewListsThePagesTheAddInsOfferForTheSelectedDevice()
        {
            var workArea = new WorkAreaViewModel();
            IDevice highLine = this.system.Server.Connect(MaintenanceSystem.HighLine);
            workArea.SelectedDevice = highLine;
            Assert.Equal(new[] { "Fieldbus diagnosis", "Terminal diagnosis" }, workArea.Pages.Select(page => page.ToString()));
            // Only once a page is chosen does PageControl carry the add-in's control.
            workArea.SelectedPage = workArea.Pages[0];
            Assert.IsType<DiagnosisExtensionContainerControl>(workArea.PageControl.AddInControl);

            IDevice i500 = this.system.Server.Connect(MaintenanceSystem.I500);
            workArea.SelectedDevice = i500;
            Assert.Equal(new[] { "Extras" }, workArea.Pages.Select(page => page.ToString()));
            // Selecting another device leaves PageControl null until a page is chosen.
            Assert.Null(workArea.PageControl);

            // Only the devices of the other tests stay in the project.
            SystemManager.GetService<IDeviceManager>().DeleteDevice(highLine);
            SystemManager.GetService<IDeviceManager>().DeleteDevice(i500);
        }
    }
}
