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
            var host = Run(start, enter: true);
            Assert.True(host.Ended);
            Assert.StartsWith("Soltano service started", host.Output);
            Assert.Contains("Soltano service stopped.", host.Output);
            Assert.Equal(0, host.ExitCode);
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
            var client = Run(start);
            Assert.True(client.Ended, "a thread of the driver keeps the client alive");
            Assert.Contains("OpenChannel: 0x80070003", client.Output);
            Assert.Equal(1, client.ExitCode);
        }

        /// <summary>
        /// runs the program to its end, within 20 s; with enter, Enter is typed once its first line is
        /// out. Mono itself, now and then, aborts (exit code 134) or stalls in its own shutdown as a
        /// program with WCF ends, while WCF's pool threads still run: such a run is made once more, as
        /// .ci/run does for a crashed test host. A program that does not end stalls both runs.
        /// </summary>
        private static (bool Ended, int ExitCode, string Output) Run(ProcessStartInfo start, bool enter = false)
        {
            for (var attempt = 1; ; attempt++)
            {
                using (var process = Process.Start(start))
                {
                    var firstLine = enter ? process.StandardOutput.ReadLine() + Environment.NewLine : "";
                    if (enter)
                        process.StandardInput.WriteLine();
                    var ended = process.WaitForExit(20000);
                    if (!ended)
                        process.Kill();
                    if ((!ended || process.ExitCode == MonoAbort) && attempt == 1)
                        continue;
                    return (ended, ended ? process.ExitCode : -1, firstLine + process.StandardOutput.ReadToEnd());
                }
            }
        }

        /// <summary> the exit code of a Mono process that aborted on a fault of the runtime </summary>
        private const int MonoAbort = 134;
    }
}
