/*
 * Runs the import, export and device-application upload function strategies against drives from
 * the shared Drives fixture. A timer-driven DialogDriver answers the modal dialogs these calls
 * open, and it is active only inside the using block around each call. The first test imports an
 * online drive into a new offline device, changes one parameter offline and exports everything
 * back. It then compares code 11, the safety parameter set and the download password on both
 * devices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Gui.CommonDialogs;
using Lanrovel.Gui.DataTransfer;
using Lanrovel.Gui.FunctionExtensions;
using Lanrovel.Model.Device;
using Xunit;

namespace Drive8400.Tests
{
    /// <summary>
    /// Joining the Drives collection gives every test the same fixture instance and keeps these
    /// tests from running in parallel with other classes of that collection.
    /// </summary>
    [Collection(nameof(Drives))]
    public sealed class FunctionExtensionTests
    {
        private readonly Drives drives;

        public FunctionExtensionTests(Drives drives)
        {
            this.drives = drives;
        }

        [Fact]
        public void AllDataIsImportedIntoAnOfflineDriveAndExportedToTheOnlineOneWithTheSafetyData()
        {
            // Removes every device the manager holds before the test adds its own.
            var devices = SystemManager.GetService<IDeviceManager>();
            foreach (IDevice device in devices.Devices)
            {
                devices.DeleteDevice(device);
            }

            IDevice online = this.drives.Server.Connect(Drives.A);
            IDevice offline = devices.CreateDevice("E84AFGHC4001");
            var safety = SystemManager.GetService<ISafetyManager>();

            // The driver answers the dialogs the import opens, and disposing it stops its timer
            // once the call has returned.
            using (new DialogDriver())
            {
                SystemManager.FunctionStrategyManager.GetFunctionStrategy<IImportDataFunctionExtension>(offline).ImportAllData(null, offline);
            }

            // After the import, code 11 and the safety parameter set of the offline device must
            // match the online drive.
            Assert.Equal(Drives.Read(online, 11), Drives.Read(offline, 11));
            Assert.Equal("safety parameters", Encoding.UTF8.GetString(safety.GetSafetyParameterset(offline)));

            // Code 11 is changed on the offline device only, so reading 1234 from the online drive
            // afterwards shows that the export wrote it.
            Drives.Parameters.Write(Drives.Parameters.CreateParameterValue(Drives.Parameters.GetParameter(offline, new CodeId(11)), 1234));
            using (new DialogDriver())
            {
                SystemManager.FunctionStrategyManager.GetFunctionStrategy<IExportDataFunctionExtension>(offline).ExportAllData(null, offline);
            }

            Assert.Equal((ushort)1234, Drives.Read(online, 11));
            // The export carries the safety parameter set and the download password along with the
            // parameters.
            Assert.Equal(safety.GetSafetyParameterset(offline), safety.GetSafetyParameterset(online));
            Assert.Equal(safety.GetDownloadPassword(offline), safety.GetDownloadPassword(online));
        }

        [Fact]
        public void TheDeviceApplicationIsUploadedThroughTheAddIn()
        {
            IDeviceApplicationUpload upload = SystemManager.FunctionStrategyManager.GetFunctionStrategy<IDeviceApplicationUpload>(this.drives.Server.Connect(Drives.A));

            using (new DialogDriver())
            {
                Assert.True(upload.Upload(null));
            }

            // The uploaded values must include code 443, and the safety data must hold the drive's
            // parameter set.
            Assert.Contains(upload.ParameterValues, value => value.Parameter.Id == new CodeId(443));
            Assert.Equal("safety parameters", Encoding.UTF8.GetString(upload.SafetyData.ParameterSet));
        }

        /// <summary>
        /// Answers the dialogs as a user would: picks the first device offered, presses Apply once a
        /// transfer is done and Yes in a message box.
        /// </summary>
        private sealed class DialogDriver : IDisposable
        {
            /// <summary>
            /// A Windows Forms timer raises Tick through the UI message loop, so Answer still runs
            /// while a modal dialog's own loop blocks the call under test.
            /// </summary>
            private readonly Timer timer = new Timer { Interval = 100 };
            /// <summary>
            /// Started when the driver is built; after 60 seconds Answer closes every open form
            /// instead of answering it, so an unanswerable dialog ends instead of hanging the test.
            /// </summary>
            private readonly Stopwatch watch = Stopwatch.StartNew();

            public DialogDriver()
            {
                this.timer.Tick += this.Answer;
                this.timer.Start();
            }

            public void Dispose()
            {
                this.timer.Dispose();
            }

            /// <summary>
            /// Collects buttons at any depth: first the control's direct buttons, then recursively
            /// those of each child, so a button inside a panel is found as well.
            /// </summary>
            private static IEnumerable<Button> Buttons(Control control)
            {
                return control.Controls.OfType<Button>().Concat(control.Controls.Cast<Control>().SelectMany(Buttons));
            }

            private void Answer(object sender, EventArgs e)
            {
                // The open forms are copied to a list first, since closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (this.watch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        form.Close();
                    }
                    else if (form is DeviceSelectionForm selection)
                    {
                        // Expects exactly one ListBox directly on the form, and Single throws
                        // otherwise; setting DialogResult closes the modal dialog with OK.
                        selection.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                        selection.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        // Ampersands are removed so a mnemonic caption such as "&Yes" matches,
                        // while Apply is matched as written; each tick clicks only the first
                        // visible, enabled button that matches.
                        Buttons(form).FirstOrDefault(button => button.Visible && button.Enabled && (button.Text == "Apply" || button.Text.Replace("&", string.Empty) == "Yes"))?.PerformClick();
                    }
                }
            }
        }
    }
}
