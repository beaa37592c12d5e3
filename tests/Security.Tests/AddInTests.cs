/*
 * Starts the i500 add-in in the shared security system and checks which devices get its
 * parameter-set compare strategies and its Extras page. It also checks that the Security page
 * shows the logged-in user. Each test connects a drive number no other test in the Security
 * collection uses, so the tests share no device.
 */
using System.Linq;
using System.Windows.Forms;
using Lanrovel.AddIn.EASYStarter.DeviceI500;
using Lanrovel.AddIn.EASYStarter.DeviceI500.Security;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Gui.CompareParameterSet;
using Lanrovel.Model.Device;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Job 6: the i500 add-in as the add-in manager starts it: its compare strategies and its pages.
    /// The Security page needs the security service to offer security functions, which 028 turns off
    /// (SecurityVersion1Support), so it is shown here by its control directly.
    /// </summary>
    [Collection("Security")]
    public class AddInTests
    {
        private readonly SecuritySystem system;

        public AddInTests(SecuritySystem system)
        {
            this.system = system;
        }

        [Fact]
        public void TheAddInComparesI500ParameterSetsAndOffersExtrasOnlyOnline()
        {
            IDevice device = this.system.Connect(13);
            var devices = SystemManager.GetService<IDeviceManager>();
            var addIn = new DeviceI500EASYStarterAddIn();

            // The compare extension is found for the connected device and bound to it as Context.
            // The devices created from other type codes show that the strategy depends on the
            // type: one gets the compare list controller, the other gets no extension.
            var compare = SystemManager.FunctionStrategyManager.GetFunctionStrategy<ICompareParameterSetExtension>(device);
            Assert.Same(device, compare.Context);
            IDevice motec = devices.CreateDevice("IOFW51AM10");
            Assert.Same(motec, ((ParCompareListController)SystemManager.FunctionStrategyManager.GetFunctionStrategy<IParameterCompareListController>(motec)).Context);
            Assert.Null(SystemManager.FunctionStrategyManager.GetFunctionStrategy<ICompareParameterSetExtension>(devices.CreateDevice("E84AVSCE")));

            // The connected device gets exactly one control description, shown as Extras. A device
            // of another type gets null, and so does this device once it is disconnected.
            IAddInControlDescription extras = addIn.GetControlDescriptions(device).Single();
            Assert.Equal("Extras", extras.ToString());
            Assert.Null(addIn.GetControlDescriptions(devices.CreateDevice("IOFW51AR10")));
            SystemManager.GetService<IConnectionManager>().Disconnect(device);
            Assert.Null(addIn.GetControlDescriptions(device));
        }

        [Fact]
        public void TheSecurityPageHoldsTheSecuritySettingsOfTheDevice()
        {
            IDevice device = this.system.Connect(14);
            // The credentials are put on the connection before the page is shown, because the page
            // reads the active user name from them.
            SystemManager.GetService<IConnectionManager>().GetConnection(device).Credentials = new Credentials("Service", "Secret123");
            var addIn = new DeviceI500EASYStarterAddIn();

            Ui.Run(() =>
            {
                var page = new SecurityControl();
                // The page needs a control description from the add-in manager before it can be
                // initialised. It is shown before OnShowAddInControl fills its fields, then hidden
                // and closed.
                page.Initialize(SystemManager.GetService<IAddInManager>().CreateAddInControlDescription(addIn, "Lanrovel.i500.Security", "Security", 20000, null), device);
                Ui.Show(page.AddInControl);
                page.OnShowAddInControl();

                Assert.Equal("Service", Ui.Find<TextBox>(page, "textBoxActiveUserName").Text);
                Assert.True(Ui.Find<Button>(page, "buttonResetDevice").Enabled);
                page.OnHideAddInControl();
                page.FindForm().Close();
            });
        }
    }
}
