using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace FirmwareLoader.Tests
{
    /// <summary>Starts the Firmware Loader with mono, with its home folder in a folder of the test; makes firmware files.</summary>
    internal static class FirmwareLoaderProgram
    {
        /// <summary>The tests that share the registry of the LD2 adapter and so run one at a time.</summary>
        public const string Collection = "Firmware Loader registry";

        static FirmwareLoaderProgram()
        {
            // Mono keeps the registry in files; these tests and the programs they start use their own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "FirmwareLoaderRegistry" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>The key of the LD2 adapter's settings in this test run's registry.</summary>
        public static RegistryKey OpenLd2Key()
        {
            return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lanrovel\Ld2");
        }

        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanrovel.OSLoader.exe");

        public static Process Start(string home, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = home,
            };
            start.EnvironmentVariables["HOME"] = home;
            return Process.Start(start);
        }

        public static (int ExitCode, string Output) Run(string home, string arguments)
        {
            using (Process process = Start(home, arguments))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>A binary .lfw file (of the i700/i900 family unless the product code says otherwise); the comment holds Variant=, HwPlatform= and the like.</summary>
        public static void WriteFirmware(string file, string comment, string productCode = "LFWIX950SW010001", byte[] data = null)
        {
            byte[] commentBytes = Encoding.UTF8.GetBytes(comment);
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(1);
                writer.Write(7);
                writer.Write(0);
                writer.Write(Encoding.ASCII.GetBytes(productCode));
                writer.Write(0);
                writer.Write(0);
                writer.Write(new byte[300]);
                writer.Write(0u);
                writer.Write((uint)commentBytes.Length);
                writer.Write(commentBytes);
                writer.Write(data ?? new byte[] { 1, 2, 3 });
            }
        }
    }
}
