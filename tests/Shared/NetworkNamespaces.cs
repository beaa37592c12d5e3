using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Soltano.Tests
{
    /// <summary>
    /// Two network namespaces of a test, Host (10.231.0.1) and Device (10.231.0.2), joined by a veth
    /// pair whose ends carry their names: ESDCP broadcasts, so it runs only between them. Made is
    /// false where they can't be made (needs root and iproute2). Disposing deletes them.
    /// </summary>
    internal sealed class NetworkNamespaces : IDisposable
    {
        public NetworkNamespaces(string prefix)
        {
            var id = Process.GetCurrentProcess().Id % 100000;
            Host = $"{prefix}h{id}";
            Device = $"{prefix}d{id}";
            Made = new[]
            {
                $"netns add {Host}", $"netns add {Device}", $"link add {Host} type veth peer name {Device}",
                $"link set {Host} netns {Host}", $"link set {Device} netns {Device}",
                $"-n {Host} addr add 10.231.0.1/24 dev {Host}", $"-n {Device} addr add 10.231.0.2/24 dev {Device}",
                $"-n {Host} link set {Host} up", $"-n {Device} link set {Device} up", $"-n {Device} link set lo up",
                $"-n {Device} route add default via 10.231.0.1",
            }.All(Ip);
        }

        public string Host { get; }
        public string Device { get; }
        public bool Made { get; }

        private static Process Start(string arguments, string programData = null)
        {
            var start = new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (programData != null)
                start.EnvironmentVariables["ProgramData"] = programData;
            return Process.Start(start);
        }

        /// <summary>
        /// runs the GCI device stand-in (GciDevice.exe beside the tests) with ESDCP in Device and the
        /// program with its arguments in Host, and gives the program's output lines
        /// </summary>
        public List<string> RunWithDevice(string deviceFile, string programAndArguments, string programData)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var device = Start($"netns exec {Device} mono {Path.Combine(folder, "GciDevice.exe")} {deviceFile} 0 --esdcp");
            try
            {
                device.StandardOutput.ReadLine();
                var run = Start($"netns exec {Host} mono {Path.Combine(folder, programAndArguments)}", programData);
                // Mono itself now and then stalls in its own shutdown, once the program's work is done
                var output = run.StandardOutput.ReadToEndAsync();
                if (!run.WaitForExit(60000))
                    run.Kill();
                return output.Result.Split('\n').Select(l => l.Trim()).ToList();
            }
            finally
            {
                device.Kill();
            }
        }

        public void Dispose()
        {
            Ip($"netns del {Host}");
            Ip($"netns del {Device}");
        }

        private static bool Ip(string arguments)
        {
            try
            {
                var ip = Start(arguments);
                ip.WaitForExit();
                return ip.ExitCode == 0;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }
}
