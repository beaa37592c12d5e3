/*
 * Checks that Diagnosis8400DialogMaker picks the controls that match a device's type code and the
 * diagnosis option. The devices are created by the device manager of the engineering system that
 * the Drives collection fixture starts. The fieldbus dialog is shown so its tabs and their
 * contents can be inspected. For the other options, only the type of the control the dialog holds
 * is checked, and a HighLine asked for safety gets no dialog.
 */
using System.Linq;
using System.Windows.Forms;
using Lanrovel.AddIn.Device8400;
using Lanrovel.AddIn.Device8400.FieldBus;
using Lanrovel.AddIn.Device8400.IOTabControls;
using Lanrovel.AddIn.Device8400.SafetyDiagnosis;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;
using Xunit;

namespace Drive8400.Tests
{
    /// <summary>
    /// Joining the Drives collection gives this class the same started system, and xUnit does not
    /// run tests of one collection in parallel.
    /// </summary>
    [Collection(nameof(Drives))]
    public sealed class DiagnosisTests
    {
        [Fact]
        public void EachMakerPicksTheControlsOfTheDescriptionAndTheDialogOpens()
        {
            var devices = SystemManager.GetService<IDeviceManager>();
            // These devices are only created from type codes; none is connected to the server.
            IDevice highLine = devices.CreateDevice("E84AFGHC4001");
            IDevice motec = devices.CreateDevice("E84DFGV1");
            IDevice protec = devices.CreateDevice("E84DFGH1");

            using (Form fieldbus = Diagnosis8400DialogMaker.GetDiagnosisDialog(highLine, DiagnosisOption.FieldBusDiagnosis))
            {
                fieldbus.Show();
                // Lets queued window messages run before the controls are read.
                Application.DoEvents();

                Assert.True(fieldbus.Visible);
                Assert.Equal("Fieldbus diagnosis", fieldbus.Text);
                TabControl tabs = Assert.IsType<DiagnosisExtensionContainerControl>(((DiagnosisExtensionForm)fieldbus).Control).Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "CAN", "MCI - EtherCAT" }, tabs.TabPages.Cast<TabPage>().Select(page => page.Text));
                Assert.IsType<Device8400CanFieldbusControl>(tabs.TabPages[0].Controls[0]);
                // The first row of the EtherCAT list shows the state, here Init.
                ListViewItem state = Assert.IsType<Device8400EtherCatFieldbusControl>(tabs.TabPages[1].Controls[0]).Controls.OfType<ListView>().Single().Items[0];
                Assert.Equal(new[] { "EtherCAT state", "Init" }, new[] { state.Text, state.SubItems[1].Text });
            }

            Assert.IsType<Device8400HighlineToplineIOTabControl>(Control(highLine, DiagnosisOption.IODiagnosis));
            Assert.IsType<Device8400EthercatProfinetProfibusSafetyIOTabControl>(Control(motec, DiagnosisOption.IODiagnosis));
            Assert.IsType<MainControl>(Control(protec, DiagnosisOption.Safety));
            Assert.Null(Diagnosis8400DialogMaker.GetDiagnosisDialog(highLine, DiagnosisOption.Safety));
        }

        /// <summary>
        /// Disposes the dialog on return. Callers only check the type of the returned control.
        /// </summary>
        private static IDiagnosisMonitorControl Control(IDevice device, DiagnosisOption option)
        {
            using (var dialog = (DiagnosisExtensionForm)Diagnosis8400DialogMaker.GetDiagnosisDialog(device, option))
            {
                return dialog.Control;
            }
        }
    }
}
