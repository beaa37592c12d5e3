/*
 * Shows the security settings panel for a logged-in device. After each change to the status, the
 * login or the connection, it calls OnShowControl again and checks the texts shown and the buttons
 * enabled. The panel reads the device's state again on every OnShowControl, so each change has to
 * come before that call.
 */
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
    /// <summary>Job 1: the security settings panel shows the device's security and offers what its state allows.</summary>
    [Collection("Security")]
    public class SecuritySettingsTests
    {
        private readonly SecuritySystem system;

        public SecuritySettingsTests(SecuritySystem system)
        {
            this.system = system;
        }

        [Fact]
        public void ThePanelShowsUserAndStatusAndItsButtonsFollowConnectionLoginAndStatus()
        {
            IDevice device = this.system.Connect(1);
            // The status object 0x5905:10 is preset so that GetCurrentSecurityStatus reads
            // plcOpenSafety, and the panel shows the same.
            SecuritySystem.Set(device, 0x5905, 10, ItemDataType.Byte, (byte)3);
            var connections = SystemManager.GetService<IConnectionManager>();
            connections.GetConnection(device).Credentials = new Credentials("Service", "Secret123");
            Assert.Equal(SecurityStatus.plcOpenSafety, SystemManager.GetService<ISecurityService>().GetCurrentSecurityStatus(device));

            Ui.Run(() =>
            {
                var panel = new SecuritySettingsControl();
                panel.Initialize(device);
                Ui.Show(panel);
                panel.OnShowControl();

                Assert.Equal("Service", Ui.Find<TextBox>(panel, "textBoxActiveUserName").Text);
                Assert.Equal("plcOpen safety", Ui.ValueOf(Ui.Find<Control>(panel, "parameterControlSecurityStatus")));
                Assert.Equal("Service", Ui.ValueOf(Ui.Find<Control>(panel, "parameterControlActiveUserName")));
                Assert.Equal("7", Ui.ValueOf(Ui.Find<Control>(panel, "parameterControlActiveUserRights")));
                Assert.True(Ui.Find<Button>(panel, "buttonChangePassword").Enabled);
                // In this status the status change button is off and the info picture beside it is
                // shown. Password change and reset stay available.
                Assert.False(Ui.Find<Button>(panel, "buttonChangeSecurityStatus").Enabled);
                Assert.True(Ui.Find<PictureBox>(panel, "pictureBoxInfoChangeSecurityStatus").Visible);
                Assert.True(Ui.Find<Button>(panel, "buttonResetDevice").Enabled);

                SecuritySystem.Set(device, 0x5905, 10, ItemDataType.Byte, (byte)2);
                connections.GetConnection(device).Credentials = null;
                panel.OnShowControl();
                // Without credentials the user name shows as a dash and password change is off.
                // The other preset status value enables the status button.
                Assert.Equal("-", Ui.Find<TextBox>(panel, "textBoxActiveUserName").Text);
                Assert.False(Ui.Find<Button>(panel, "buttonChangePassword").Enabled);
                Assert.True(Ui.Find<Button>(panel, "buttonChangeSecurityStatus").Enabled);

                connections.Disconnect(device);
                panel.OnShowControl();
                // Once the device is disconnected, both the status change and the reset buttons
                // are off, whatever the login.
                Assert.False(Ui.Find<Button>(panel, "buttonChangeSecurityStatus").Enabled);
                Assert.False(Ui.Find<Button>(panel, "buttonResetDevice").Enabled);
                panel.OnHideControl();
                panel.FindForm().Close();
            });
        }
    }
}
