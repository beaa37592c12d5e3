using System;
using System.IO;
using System.Linq;
using FirmwareDevice;
using Lanrovel.OSLoader;
using OpcUa.StandIn;
using Xunit;

namespace FirmwareServerDownload.Tests
{
    /// <summary>
    /// The c500 batch line over "EASY OPC UA", the Firmware Loader's Main in this process against a
    /// controller stand-in (a user's login, the file system and PM1's parameter access over a device that
    /// programs its own firmware): the device is checked by its info codes, the firmware's files go to
    /// /tmp/tmp.firmware, programming is started and its status polled until the controller is back after
    /// its restart; a firmware the controller refuses ends with the device's log fetched.
    /// </summary>
    public class OpcUaDownloadTests : IDisposable
    {
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareServerDownload" + Guid.NewGuid().ToString("N"))).FullName;

        private string Root => Path.Combine(this.home, "controller");

        public void Dispose()
        {
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void TheFilesAreWrittenAndTheControllerProgramsThemUntilItIsBack()
        {
            using (Controller("127.0.0.61", Firmware.DeviceType))
            {
                int exitCode = this.Run("127.0.0.61", Firmware.Write(this.home));

                string log = File.ReadAllText(Path.Combine(this.home, "run.log"));
                Assert.True(exitCode == 0, log);
                Firmware.AssertUploaded(this.Root);
                Assert.Contains("The device checks the transferred data.", log);
                Assert.Contains("Communication restored", log);
                Assert.Contains("The firmware is loaded into the device 127.0.0.61.", log);
            }
        }

        [Fact]
        public void AFirmwareTheControllerRefusesFailsWithTheDevicesLogFetched()
        {
            using (Controller("127.0.0.62", Firmware.DeviceType))
            {
                // only the empty settings file, which the transfer does not send: the controller finds no firmware
                string lfw = Firmware.Write(this.home, emptySettings: true);
                File.WriteAllLines(lfw, File.ReadAllLines(lfw).Where(line => !line.Contains("firmware.zip")));

                int exitCode = this.Run("127.0.0.62", lfw);

                string log = File.ReadAllText(Path.Combine(this.home, "run.log"));
                Assert.True(exitCode == 11, log);
                Assert.Contains("Device status of internal programming: 1", log);
                string deviceLog = Directory.GetFiles(this.home, "*_127_0_0_62_dev.log").Single();
                Assert.Equal("Programming refused: no firmware in /tmp/tmp.firmware\n", File.ReadAllText(deviceLog));
            }
        }

        [Fact]
        public void AFileTheControllerCannotWriteStopsTheDownloadBeforeProgramming()
        {
            using (Controller("127.0.0.65", Firmware.DeviceType))
            {
                // a folder takes the settings file's place
                Directory.CreateDirectory(Path.Combine(this.Root, "tmp", "tmp.firmware", "defaults.par"));

                int exitCode = this.Run("127.0.0.65", Firmware.Write(this.home));

                string log = File.ReadAllText(Path.Combine(this.home, "run.log"));
                Assert.True(exitCode == 11, log);
                Assert.DoesNotContain("The device checks the transferred data.", log);
            }
        }

        [Fact]
        public void AControllerOfAnotherTypeIsRefusedBeforeAFileIsWritten()
        {
            using (Controller("127.0.0.63", "IOFW68A01"))
            {
                int exitCode = this.Run("127.0.0.63", Firmware.Write(this.home));

                Assert.True(exitCode == 11, File.ReadAllText(Path.Combine(this.home, "run.log")));
                Assert.False(Directory.Exists(Path.Combine(this.Root, "tmp")));
            }
        }

        [Fact]
        public void AControllerWithoutParameterAccessIsRefusedByTheCheck()
        {
            using (var controller = new UaServer("127.0.0.64", 48010))
            {
                controller.Users["user"] = "secret";
                controller.Objects.AddFolder("EngineeringItf").AddFileDirectory("FS", Directory.CreateDirectory(this.Root).FullName);
                controller.Start();

                int exitCode = this.Run("127.0.0.64", Firmware.Write(this.home));

                Assert.True(exitCode == 11, File.ReadAllText(Path.Combine(this.home, "run.log")));
            }
        }

        /// <summary>The controller at the address on port 48010, its login "user"/"secret", of the device type.</summary>
        private UaServer Controller(string address, string deviceType)
        {
            var device = new ProgrammingDevice(address, Directory.CreateDirectory(this.Root).FullName);
            device.Define(200, 0, deviceType);
            device.Define(99, 0, "01.04.00.00");
            var controller = new UaServer(address, 48010) { AllowAnonymous = false };
            controller.Users["user"] = "secret";
            UaNode engineering = controller.Objects.AddFolder("EngineeringItf");
            engineering.AddFileDirectory("FS", this.Root);
            engineering.AddFolder("PM").AddFolder("PM1").AddParameters("Parameter", device);
            controller.Start();
            return controller;
        }

        /// <summary>The Firmware Loader's Main with the c500 batch line for the firmware, the controller's address, the log run.log and the login.</summary>
        private int Run(string address, string lfw) =>
            (int)typeof(FirmwareLoaderStartUp).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "c500batch", lfw, address, Path.Combine(this.home, "run.log"), "user", "secret" } });
    }
}
