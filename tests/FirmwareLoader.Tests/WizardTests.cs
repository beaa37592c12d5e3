/*
 * Runs the wizard window in two ways. One test starts the program as its own process and looks for
 * its window in the X window tree. The other builds Main in-process on an STA thread and steps
 * through Preparation, Firmware selection and Establish connection. The Collection attribute keeps
 * these tests from running alongside others in the same collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Lanrovel.OSLoader;
using Xunit;

namespace FirmwareLoader.Tests
{
    /// <summary>The wizard window: Preparation, Firmware selection and Establish connection.</summary>
    [Collection(FirmwareLoaderProgram.Collection)]
    public class WizardTests : IDisposable
    {
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareLoader" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void WithoutArgumentsTheWizardWindowOpens()
        {
            // An empty argument string makes the program open the wizard instead of running a
            // batch.
            using (Process process = FirmwareLoaderProgram.Start(this.home, string.Empty))
            {
                string windows = string.Empty;
                // Polls up to 100 times at 200 ms, about 20 seconds, until a window with this
                // quoted title appears.
                for (int i = 0; i < 100 && !windows.Contains("\"Firmware Loader\""); i++)
                {
                    Thread.Sleep(200);
                    // xwininfo -root -tree lists every window with its name in quotes.
                    windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
                }

                // Killing the process before the assertion ends it whether or not the window
                // appeared.
                process.Kill();
                Assert.Contains("\"Firmware Loader\"", windows);
            }
        }

        [Fact]
        public void ThePagesFollowInTurnAndAMissingFirmwareFileKeepsItsPage()
        {
            string firmwareFile = Path.Combine(this.home, "i950.lfw");
            FirmwareLoaderProgram.WriteFirmware(firmwareFile, "Variant=I950AE\nVersion=01.02.03");
            Exception failure = null;
            // Exceptions thrown on this thread would not fail the test, so they are captured and
            // checked once the thread is joined.
            var thread = new Thread(() =>
            {
                try
                {
                    this.WalkThroughThePages(firmwareFile);
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            Assert.Null(failure);
            // The wizard's page change must reach the log opened in WalkThroughThePages.
            Assert.Contains("| Next page: Firmware selection| 0", File.ReadAllText(Path.Combine(this.home, "FirmwareLoader.log")));
        }

        private void WalkThroughThePages(string firmwareFile)
        {
            // The log must be set before InitializeSystem, which uses it.
            FirmwareLoaderStartUp.LogFile = new OldStyleLogFile(this.home, 500, false);
            new FirmwareLoaderStartUp().InitializeSystem(null);
            using (var main = new Main())
            {
                main.Show();
                var preparation = (PreparationControl)main.Wizard.PageControl;
                // Next stays disabled until an address is entered.
                Assert.False(main.Wizard.NextEnabled);
                preparation.SetAddress("127.0.0.1");
                Assert.True(main.Wizard.NextEnabled);

                main.Controller.Next();
                Assert.Equal(1, main.Wizard.NavigationIndex);
                var selection = (SelectFirmwareControl)main.Wizard.PageControl;
                // Processes pending window messages so the new page has finished loading before
                // Next is checked.
                Application.DoEvents();
                Assert.False(main.Wizard.NextEnabled);
                // A file that does not exist keeps Next disabled.
                selection.FileName = Path.Combine(this.home, "missing.lfw");
                Assert.False(main.Wizard.NextEnabled);
                selection.FileName = firmwareFile;
                Assert.True(main.Wizard.NextEnabled);

                main.Controller.Next();
                Assert.Equal(2, main.Wizard.NavigationIndex);
                var connection = (ConnectDeviceControl)main.Wizard.PageControl;
                // Waits up to about 10 seconds while the page is still reading the device, pumping
                // messages so it can update.
                for (int i = 0; i < 100 && connection.State.StartsWith("Reading"); i++)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }

                // No SFTP channel (Ethernet NRT) runs here, so the device cannot be read.
                Assert.Equal("The device cannot take the firmware (code 22).", connection.State);
                main.Close();
            }
        }
    }
}
