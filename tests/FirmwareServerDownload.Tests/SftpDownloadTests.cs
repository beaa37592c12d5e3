using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace FirmwareServerDownload.Tests
{
    /// <summary>
    /// Job 4: the batch run of an i-series Motec firmware to a device's IP address checks the device
    /// over "Ethernet NRT", then downloads it over SFTP: the archive and the settings file go to
    /// /tmp/tmp.firmware, programming is started and its status polled until the device is back
    /// after its restart; a firmware the device refuses ends with the device's log fetched.
    /// </summary>
    [Collection(SftpServerCollection.Collection)]
    public class SftpDownloadTests : IDisposable
    {
        /// <summary>
        /// One server for the whole collection, handed in by xUnit, so tests only see one another
        /// through the files under its Root.
        /// </summary>
        private readonly SftpServer server;

        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareServerDownload" + Guid.NewGuid().ToString("N"))).FullName;

        public SftpDownloadTests(SftpServer server)
        {
            this.server = server;
            // Removes files an earlier test left under tmp, so the upload and emptiness checks
            // below see only this test's run.
            server.ClearDevice();
        }

        public void Dispose()
        {
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void ByPasswordTheArchiveIsUploadedAndTheDeviceProgramsItUntilItIsBack()
        {
            Firmware.Write(this.home);

            // Setting names and values follow the batch line in pairs; the port is formatted with
            // the invariant culture so its digits never depend on the machine's culture.
            var (exitCode, output) = BatchProgram.Run(this.home, this.server.Root, "i900 ism.lfw 127.0.0.1 run.log",
                "OSLoader.SftpPort", this.server.Port.ToString(CultureInfo.InvariantCulture), "OSLoader.SftpPassword", SftpServer.Password);

            string log = File.ReadAllText(Path.Combine(this.home, "run.log"));
            Assert.True(exitCode == 0, output + log);
            Firmware.AssertUploaded(this.server.Root);
            Assert.Contains("The device checks the transferred data.", log);
            Assert.Contains("Communication restored", log);
            Assert.Contains("The firmware is loaded into the device 127.0.0.1.", log);
        }

        [Fact]
        public void AWrongPasswordEndsAsAnUnreachedDeviceWithNothingUploaded()
        {
            Firmware.Write(this.home);

            var (exitCode, output) = BatchProgram.Run(this.home, this.server.Root, "i900 ism.lfw 127.0.0.1 run.log",
                "OSLoader.SftpPort", this.server.Port.ToString(CultureInfo.InvariantCulture), "OSLoader.SftpPassword", "wrong");

            // Exit code 22 marks a device never reached; tmp.firmware is empty because the
            // constructor cleared it and the login failed.
            Assert.True(exitCode == 22, output);
            Assert.Empty(Directory.GetFiles(Path.Combine(this.server.Root, "tmp", "tmp.firmware")));
        }

        [Fact]
        public void ByKeyAFirmwareTheDeviceRefusesFailsWithTheDevicesLogFetched()
        {
            Firmware.Write(this.home, emptySettings: true);
            string key = Path.Combine(this.home, "key");
            // The key goes in as a copy inside home, so Dispose deletes the copy along with
            // everything else in home.
            File.Copy(this.server.KeyFile, key);

            var (exitCode, output) = BatchProgram.Run(this.home, this.server.Root, "i900 ism.lfw 127.0.0.2 run.log",
                "OSLoader.SftpPort", this.server.Port.ToString(CultureInfo.InvariantCulture), "OSLoader.SftpKeyFile", key, "OSLoader.SftpPassphrase", SftpServer.Passphrase);

            Assert.True(exitCode == 11, output);
            Assert.Contains("Device status of internal programming: 2", File.ReadAllText(Path.Combine(this.home, "run.log")));
            // The fetched log's name carries the address with dots as underscores; Single fails if
            // the log was not fetched or was fetched twice.
            string deviceLog = Directory.GetFiles(this.home, "*_127_0_0_2_dev.log").Single();
            Assert.Equal("Programming refused: defaults.par is empty\n", File.ReadAllText(deviceLog));
        }
    }
}
