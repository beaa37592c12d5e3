using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ApplicationLoader.Tests;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Microsoft.Win32;
using Xunit;

namespace FirmwareLoader.Tests
{
    /// <summary>
    /// A batch run checks the device behind the LD2 server against the firmware file (and then
    /// starts the download to the controller, which finds no SFTP server). The program
    /// finds the server program through the registry value of the LD2 adapter and starts it with the
    /// device file written here.
    /// </summary>
    [Collection(FirmwareLoaderProgram.Collection)]
    public class BatchRunTests : IDisposable
    {
        // The type key is code 38 (index 0x5FFF - 38), the hardware platform code 39, the version code 99.
        private const string Devices = @"device 127.0.0.1
param 0x5FD9 0 UInt32 0x19000950
param 0x5FD8 0 UInt32 1
param 0x5F9C 0 String 01.02.03
device 127.0.0.2
param 0x5FD9 0 UInt32 0x29000950
param 0x5FD8 0 UInt32 1
param 0x5F9C 0 String 01.02.03
";

        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareLoader" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            using (RegistryKey key = FirmwareLoaderProgram.OpenLd2Key())
            {
                key.DeleteValue("ExePath", false);
            }

            Directory.Delete(this.home, true);
        }

        [Fact]
        public void TheDeviceIsReadThroughLd2AndAnIncompatibleFirmwareIsRefused()
        {
            this.WriteDevicesAndFirmware();
            FirmwareLoaderProgram.WriteFirmware(Path.Combine(this.home, "other.lfw"), "Variant=I950AE\nSubType=Corial\nHwPlatform=2");

            // A program waits at its end until the server it started has stopped, so the runs go side by side.
            string[] runs =
            {
                "i900 i950.lfw Controller 127.0.0.1 compatible.log",
                "i900 i950.lfw Controller 127.0.0.2 typekey.log",
                "i900 i950.lfw Controller 127.0.0.2 disabled.log DisableTypeCheck",
                "i900 other.lfw Controller 127.0.0.1 platform.log",
            };
            int[] codes = runs.Select((arguments, run) => this.Start(run, arguments, FreePort())).ToList().Select(process =>
            {
                process.WaitForExit();
                return process.ExitCode;
            }).ToArray();

            // A device that fits gets the download, whose SFTP server is not there (22).
            Assert.Equal(new[] { 22, 11, 22, 10 }, codes);
            Assert.Contains("Firmware check of i950.lfw: code 0.", File.ReadAllText(Path.Combine(this.home, "compatible.log")));
            Assert.Contains("Read (C00038/000) :419432784 - Success", File.ReadAllText(Path.Combine(this.home, "compatible.log")));
        }

        [Fact]
        public void ABinaryFirmwareGoesAsItsFileToAControllerOverFtpAndOntoADataMedium()
        {
            this.WriteDevicesAndFirmware();
            string medium = Directory.CreateDirectory(Path.Combine(this.home, "medium")).FullName;
            byte[] firmware = File.ReadAllBytes(Path.Combine(this.home, "i950.lfw"));
            // The controller's FTP server is on FTP's own port.
            using (var ftp = new FtpServer(this.home, 21, "lanrovelftp", "ftp-secret"))
            {
                Process[] runs = { this.Start(0, "i900 i950.lfw Controller 127.0.0.1 lanrovelftp ftp-secret ftp.log", FreePort()), this.Start(1, $"i900 i950.lfw TargetDir={medium} medium.log", FreePort()) };
                Assert.All(runs, process =>
                {
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                });
                Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(ftp.Root, "i950.lfw")));
            }

            Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(medium, "i950.lfw")));
        }

        [Fact]
        public void TheRunEndsWhileAnotherProgramHoldsTheLd2ChannelOpen()
        {
            this.WriteDevicesAndFirmware();
            int port = FreePort();
            var (other, _) = this.OpenLd2Channel(port);
            try
            {
                using (Process process = this.Start(0, "i900 i950.lfw Controller 127.0.0.1 held.log", port))
                {
                    if (!process.WaitForExit(60000))
                    {
                        process.Kill();
                        Assert.Fail("The batch run did not end while another program held the LD2 channel open.");
                    }
                }

                Assert.Contains("Firmware check of i950.lfw: code 0.", File.ReadAllText(Path.Combine(this.home, "held.log")));
            }
            finally
            {
                other.ShutDown();
            }
        }

        [Fact]
        public void AnotherProgramGoesOnReadingTheDeviceAfterTheRunClosedItsConnection()
        {
            this.WriteDevicesAndFirmware();
            int port = FreePort();
            var (other, channel) = this.OpenLd2Channel(port);
            IConnection held = other.CreateConnection(channel, "127.0.0.1").ResultObject;
            Assert.True(other.Open(held).ResultObject);
            try
            {
                using (Process process = this.Start(0, "i900 i950.lfw Controller 127.0.0.1 closed.log", port))
                {
                    process.WaitForExit();
                }

                // The run opened and closed the server's one connection to 127.0.0.1, which the other program holds.
                Assert.Contains("Firmware check of i950.lfw: code 0.", File.ReadAllText(Path.Combine(this.home, "closed.log")));
                IItemDefinition typeKey = other.CreateItemDefinitionByCode(held, 38, 0, ItemDataType.UInt, 0).ResultObject;
                Assert.Equal(0x19000950u, other.Read(channel, typeKey).ResultObject);
            }
            finally
            {
                other.ShutDown();
            }
        }

        /// <summary>Another program: an LD2 adapter with its channel open on the server that it starts on the port with the device file written here.</summary>
        private (CommunicationAdapterLd2, IChannel) OpenLd2Channel(int port)
        {
            Environment.SetEnvironmentVariable("Ld2Server__Port", port.ToString(CultureInfo.InvariantCulture));
            Environment.SetEnvironmentVariable("Ld2Server__DeviceFile", Path.Combine(this.home, "Devices.txt"));
            GrpcClient.ServerAddress = "127.0.0.1:" + port;
            GrpcClient.Instance.ShutDown(); // a client made by an earlier test goes; the next one takes the address
            var other = new CommunicationAdapterLd2();
            IChannel channel = other.SearchAvailableChannels().Single();
            Assert.False(other.Open(channel).HasError);
            return (other, channel);
        }

        /// <summary>The device file of the LD2 server, the firmware i950.lfw that fits 127.0.0.1, and the server program in the registry.</summary>
        private void WriteDevicesAndFirmware()
        {
            File.WriteAllText(Path.Combine(this.home, "Devices.txt"), Devices);
            FirmwareLoaderProgram.WriteFirmware(Path.Combine(this.home, "i950.lfw"), "Variant=I950AE\nSubType=Corial\nHwPlatform=1,3");
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            using (RegistryKey key = FirmwareLoaderProgram.OpenLd2Key())
            {
                key.SetValue("ExePath", Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "Lanrovel.Communication.Ld2.Server", "bin", output.Parent.Name, "net10.0", "Ld2.Server"));
            }
        }

        /// <summary>
        /// Starts the program from a folder of its own with the address of the port in its
        /// settings, its libraries taken from the build; a server it starts takes that port.
        /// </summary>
        private Process Start(int run, string arguments, int port)
        {
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string folder = Directory.CreateDirectory(Path.Combine(this.home, "program" + run)).FullName;
            foreach (string file in new[] { "Lanrovel.OSLoader.exe", "FirmwareCodes.xml" })
            {
                File.Copy(Path.Combine(output.FullName, file), Path.Combine(folder, file));
            }

            string settings = File.ReadAllText(Path.Combine(output.FullName, "Lanrovel.OSLoader.exe.config"))
                .Replace("</configuration>", $"<appSettings><add key=\"Ld2ServerAddress\" value=\"127.0.0.1:{port}\" /><add key=\"OSLoader.SftpPort\" value=\"{FreePort()}\" /></appSettings></configuration>");
            File.WriteAllText(Path.Combine(folder, "Lanrovel.OSLoader.exe.config"), settings);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Lanrovel.OSLoader.exe") + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = this.home };
            start.EnvironmentVariables["MONO_PATH"] = output.FullName;
            start.EnvironmentVariables["Ld2Server__DeviceFile"] = Path.Combine(this.home, "Devices.txt");
            start.EnvironmentVariables["Ld2Server__Port"] = port.ToString(CultureInfo.InvariantCulture);
            return Process.Start(start);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
