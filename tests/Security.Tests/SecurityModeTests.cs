/*
 * Drives the security mode change and the reset to delivery status through their dialogs and
 * directly through ISecurityService. The task from SecuritySystem.Answer is created before each
 * command and waited on afterwards, so its work is done before the stored values are read. Tests
 * that start no such task show what the service does when the device never finishes a command or
 * is still busy.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Engineering.Security.Gui;
using Lanrovel.Model.Device;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Job 4: the change of the security mode (0x5905:12 and its command 0x5905:11) and the reset to
    /// delivery status (0x2022:52), through their dialogs, and the device's answers.
    /// </summary>
    [Collection("Security")]
    public class SecurityModeTests
    {
        private readonly SecuritySystem system;

        public SecurityModeTests(SecuritySystem system)
        {
            this.system = system;
        }

        [Fact]
        public void TheStatusDialogShowsTheNewStatusAndWritesTheModeAndItsCommand()
        {
            IDevice device = this.system.Connect(7);
            Task firmware = SecuritySystem.Answer(device, 0x5905, 11, 1, 0);

            Ui.Run(() =>
            {
                var form = new ChangeSecurityStatusForm(device);
                Ui.Show(form);
                // Before the click, the dialog shows the current status, Disabled, in both the
                // label and the parameter control.
                Assert.Equal("Disabled", Ui.Find<Label>(form, "labelDefaultSecurity").Text);
                Assert.Equal("Disabled", Ui.ValueOf(Ui.Find<Control>(form, "parameterControl1")));

                ((Button)form.AcceptButton).PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
                // On success the dialog closes itself with OK. The status it wrote is then found
                // in 0x5905:12.
                Assert.False(form.Visible);
            });

            firmware.Wait();
            Assert.Equal((byte)2, SecuritySystem.Get(device, 0x5905, 12, ItemDataType.Byte));
        }

        [Fact]
        public void AModeChangeTheDeviceDeniesKeepsTheDialogOpenWithTheReason()
        {
            IDevice device = this.system.Connect(8);
            // The answer differs from the one in the first test, and the dialog treats it as a
            // denial: it stays open and shows the error panel with the reason.
            Task firmware = SecuritySystem.Answer(device, 0x5905, 11, 1, 4);

            Ui.Run(() =>
            {
                var form = new ChangeSecurityStatusForm(device);
                Ui.Show(form);

                ((Button)form.AcceptButton).PerformClick();

                Assert.True(form.Visible);
                Assert.True(Ui.Find<Panel>(form, "panelErrorMessage").Visible);
                Assert.Contains("denied access", Ui.Find<Label>(form, "labelErrorMessage").Text);
                form.Close();
            });
            firmware.Wait();
        }

        [Fact]
        public void AModeChangeWhileACommandRunsIsRefusedWithoutWriting()
        {
            IDevice device = this.system.Connect(9);
            // 0x5905:11 is preset as a command still in progress, so ChangeSecurityMode refuses
            // before it writes anything, and 0x5905:12 keeps 0.
            SecuritySystem.Set(device, 0x5905, 11, ItemDataType.Byte, (byte)2);

            Assert.Contains("still processing", SystemManager.GetService<ISecurityService>().ChangeSecurityMode(device, SecurityStatus.Disabled).ErrorObject.ToString());

            Assert.Equal((byte)0, SecuritySystem.Get(device, 0x5905, 12, ItemDataType.Byte));
        }

        [Fact]
        public void AModeChangeWritesTheStatusAskedFor()
        {
            IDevice device = this.system.Connect(15);
            Task firmware = SecuritySystem.Answer(device, 0x5905, 11, 1, 0);

            Assert.False(SystemManager.GetService<ISecurityService>().ChangeSecurityMode(device, SecurityStatus.plcOpenSafety).HasError);

            firmware.Wait();
            // The value stored in 0x5905:12 is the one for the status passed in, plcOpenSafety
            // here, not a fixed value.
            Assert.Equal((byte)3, SecuritySystem.Get(device, 0x5905, 12, ItemDataType.Byte));
        }

        [Fact]
        public void ACommandTheDeviceNeverFinishesEndsInATimeout()
        {
            IDevice device = this.system.Connect(10);

            // No answer task is started here, so the reset command never finishes and the service
            // returns a timeout error.
            Assert.Contains("in time", SystemManager.GetService<ISecurityService>().ResetDeviceToDeliveryStatus(device).ErrorObject.ToString());
        }

        [Fact]
        public void TheResetFromThePanelResetsTheDeviceAndForgetsTheLogin()
        {
            IDevice device = this.system.Connect(11);
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(device);
            connection.Credentials = new Credentials("Service", "Secret123");
            Task firmware = SecuritySystem.Answer(device, 0x2022, 52, 1, 0);

            Ui.Run(() =>
            {
                var panel = new SecuritySettingsControl();
                panel.Initialize(device);
                Ui.Show(panel);
                panel.OnShowControl();
                // The confirmation has to be arranged before the click, because the click opens
                // the reset dialog and waits on it.
                Ui.ConfirmWhenShown<ResetDeviceForm>();

                Ui.Find<Button>(panel, "buttonResetDevice").PerformClick();

                panel.FindForm().Close();
            });

            firmware.Wait();
            // After the reset has gone through, the login stored on the connection is cleared.
            Assert.Null(connection.Credentials);
        }
    }
}
