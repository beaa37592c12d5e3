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
    }
}
