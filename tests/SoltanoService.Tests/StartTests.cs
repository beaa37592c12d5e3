using System;
using System.Diagnostics;
using System.IO;
using Soltano.Service.Contracts;
using Xunit;

namespace SoltanoService.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheServiceAndStopsOnEnter_AndTheWorkerFindsTheDrivers()
        {
            var programData = Path.Combine(TestService.ProgramData, "start");
            var start = new ProcessStartInfo("mono", "Soltano.Service.Host.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["ProgramData"] = programData;
            using (var host = Process.Start(start))
            {
                Assert.StartsWith("Soltano service started", host.StandardOutput.ReadLine());
                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(20000));
                Assert.Contains("Soltano service stopped.", host.StandardOutput.ReadToEnd());
                Assert.Equal(0, host.ExitCode);
            }
            var log = File.ReadAllText(Path.Combine(programData, "LCommunication", "Log", "Soltano.Service.log"));
            Assert.Contains("NetNamedPipeBinding ready SOLTANOServiceNamedPipe net.pipe://localhost/SOLTANOService", log);
            Assert.Contains("leave, WCF stopped", log);

            // the worker finds the drivers in its folder
            var client = TestService.Register("start");
            var drivers = TestService.Service.GetAvailableDrivers(new GetAvailableDriversRequest { HandleClient = client }).AvailableDrivers;
            Assert.Contains(TestService.SimulationDriver, drivers);
            Assert.Contains(TestService.EthernetDriver, drivers);
            Assert.Contains(TestService.UsbDriver, drivers);
            TestService.Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client });
        }

        [Fact]
        public void TheClientEndsAfterTheSimulationDriverFailedToOpenWithoutItsSettingsFile()
        {
            // without Soltano.Driver.Simulation.xml the driver's Initialize fails after it started its
            // blacklist thread, a foreground thread; the client opens the channel, then stops the service
            var start = new ProcessStartInfo("mono", $"SoltanoServiceClient.exe {TestService.SimulationDriver} \"\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["ProgramData"] = Path.Combine(TestService.ProgramData, "no-settings");
            using (var client = Process.Start(start))
            {
                var ended = client.WaitForExit(20000);
                if (!ended)
                    client.Kill();
                Assert.True(ended, "a thread of the driver keeps the client alive");
                Assert.Contains("OpenChannel: 0x80070003", client.StandardOutput.ReadToEnd());
                Assert.Equal(1, client.ExitCode);
            }
        }
    }
}
