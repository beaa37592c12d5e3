/*
 * Drives the Establish connection page in-process for a removable data medium. The firmware opened
 * through the provider service and a medium folder as connection id go to ConnectDevice. The page
 * reads the device, then its Download opens an OSLoader window, which copies the firmware.
 * Everything runs on an STA thread, and WaitWhile pumps messages while polling the state texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.OSLoader;
using Lanrovel.OSLoader.Contracts;
using Xunit;

namespace FirmwareServerDownload.Tests
{
    /// <summary>The wizard's Establish connection page: a device that fits gets the download window, which loads the firmware.</summary>
    public class WizardDownloadTests : IDisposable
    {
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareServerDownload" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void TheDownloadWindowOfACheckedMediumLoadsTheFirmwareOntoIt()
        {
            string medium = Directory.CreateDirectory(Path.Combine(this.home, "medium")).FullName;
            // Writes the firmware files and returns the path of the .lfw file.
            string lfw = Firmware.Write(this.home);
            string state = null;
            Exception failure = null;
            // Exceptions and the final state are carried out of the thread and checked once it has
            // been joined.
            var thread = new Thread(() =>
            {
                try
                {
                    state = this.Download(lfw, medium);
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
            Assert.Equal($"The firmware is loaded into the device {medium}.", state);
            Assert.Equal(70000, new FileInfo(Path.Combine(medium, "app.bin")).Length);
        }

        private string Download(string lfw, string medium)
        {
            // The log and the services must exist before the provider service is requested below.
            FirmwareLoaderStartUp.LogFile = new OldStyleLogFile(this.home, 500, false);
            new FirmwareLoaderStartUp().InitializeSystem(null);
            // The connection id is the medium folder itself, and "RemovableDataMedia" selects
            // copying to it.
            using (var page = new ConnectDevice
            {
                Firmware = SystemManager.GetService<IFirmwareProvider>().OpenFirmware(lfw),
                DownloadConnection = "RemovableDataMedia",
                ConnectionIds = new List<ConnectionId> { new ConnectionId { Id = medium } },
            })
            {
                var control = (ConnectDeviceControl)page.WizardControl;
                // Starts reading the device, which updates control.State.
                page.AfterShow();
                WaitWhile(() => control.State.StartsWith("Reading", StringComparison.Ordinal));
                Assert.Equal("The device fits the firmware.", control.State);
                // Download returns the window that runs the copy; disposing it closes the window.
                using (OSLoader window = control.Download())
                {
                    // Stops on the success text or any text starting "The download", so a failure
                    // returns its message instead of waiting out the limit.
                    WaitWhile(() => !window.State.StartsWith("The firmware is loaded", StringComparison.Ordinal) && !window.State.StartsWith("The download", StringComparison.Ordinal));
                    return window.State;
                }
            }
        }

        private static void WaitWhile(Func<bool> condition)
        {
            // At most 200 passes of 50 ms, about 10 seconds. It returns silently when the time
            // runs out and leaves the check to the caller's assertion.
            for (int i = 0; i < 200 && condition(); i++)
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
        }
    }
}
