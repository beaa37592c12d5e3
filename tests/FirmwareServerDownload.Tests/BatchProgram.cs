using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FirmwareServerDownload.Tests
{
    /// <summary>
    /// Runs the Firmware Loader's batch with mono from a program folder of its own: the program, its
    /// codes, its configuration with the settings given, and GDDrivers with the "Ethernet NRT"
    /// driver stand-in, whose devices 127.0.0.1 and 127.0.0.2 have their file system in the root
    /// given. Its libraries are taken from the build.
    /// </summary>
    internal static class BatchProgram
    {
        public static (int ExitCode, string Output) Run(string home, string root, string arguments, params string[] settings)
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Directory.CreateDirectory(Path.Combine(home, "program")).FullName;
            File.Copy(Path.Combine(output, "Lanrovel.OSLoader.exe"), Path.Combine(folder, "Lanrovel.OSLoader.exe"), true);
            File.Copy(Path.Combine(output, "FirmwareCodes.xml"), Path.Combine(folder, "FirmwareCodes.xml"), true);
            string drivers = Directory.CreateDirectory(Path.Combine(folder, "GDDrivers")).FullName;
            File.Copy(Path.Combine(output, "GDDrivers", "GddDriverEthernetNrt.dll"), Path.Combine(drivers, "GddDriverEthernetNrt.dll"), true);
            Firmware.WriteDevices(drivers, root, "127.0.0.1", "127.0.0.2");
            // The LD2 adapter the program registers starts and pings an LD2 server it finds in the registry or running
            // on the machine: the program's registry is its own, and no server answers at the address.
            string appSettings = $"<add key=\"Ld2ServerAddress\" value=\"127.0.0.1:{SftpServer.FreePort()}\" />"
                + string.Concat(settings.Select((value, i) => i % 2 == 0 ? $"<add key=\"{value}\" " : $"value=\"{value}\" />"));
            File.WriteAllText(Path.Combine(folder, "Lanrovel.OSLoader.exe.config"), File.ReadAllText(Path.Combine(output, "Lanrovel.OSLoader.exe.config"))
                .Replace("</configuration>", $"<appSettings>{appSettings}</appSettings></configuration>"));

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Lanrovel.OSLoader.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = home,
            };
            start.EnvironmentVariables["MONO_PATH"] = output;
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            using (Process process = Process.Start(start))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, text);
            }
        }
    }
}
