/*
 * Runs the Smart Motor program as a separate mono process from the build output, working in a
 * fresh temporary folder. The tests check its dump and script command lines and that its
 * configuration window opens. One test instead runs Main in this process on an STA thread, to see
 * an unhandled exception logged and shown. Start and Run launch the program with redirected
 * output, WriteTag prepares the tag text file for the dump, and WaitForForm polls this process's
 * open forms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Engineering.Tests
{
    /// <summary>The jobs of Smart Motor (011), run with mono from the build output.</summary>
    public class SmartMotorTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test instance's folder apart, and Dispose deletes the
        /// folder with everything the program wrote there.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SmartMotor" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void DumpWritesTheTagBlocksAndStopsAtTheFirstFailedRead()
        {
            // Writes 80 blocks of 4 bytes, block b holding the values 4b to 4b+3.
            this.WriteTag(80, "00554C46");

            (int exitCode, string output) = this.Run("-Dump out.bin");

            Assert.Equal(0, exitCode);
            // Each successful read gives 31 blocks (124 bytes); the third read, over blocks 64 to
            // 94, runs past the 80 blocks written and ends the dump.
            Assert.Equal(new[] { "124 Bytes read.", "124 Bytes read.", "Error BlockNotAvailable (blocks 64 to 94)" }, output.Trim().Split('\n').Select(l => l.Trim()));
            byte[] dump = File.ReadAllBytes(Path.Combine(this.folder, "out.bin"));
            Assert.Equal(248, dump.Length);
            // Bytes come out reversed within each block: block 0, written as 00 01 02 03, reads
            // back as 3, 2, 1, 0.
            Assert.Equal(new byte[] { 3, 2, 1, 0, 7, 6, 5, 4 }, dump.Take(8));
            // Offset 124 is where the second read begins, and it holds block 32 (values 128 to
            // 131, reversed), so the second read starts at block 32.
            Assert.Equal(new byte[] { 0x83, 0x82, 0x81, 0x80 }, dump.Skip(31 * 4).Take(4));

            // A tag with another password refuses the reads.
            this.WriteTag(80, "12345678");
            (exitCode, output) = this.Run("-Dump out.bin");
            Assert.Equal("Error ReadProtected (blocks 0 to 30)", output.Trim());
        }

        [Fact]
        public void ScriptResultIsTheExitCodeAndAFaultyScriptGivesMinusOne()
        {
            // The good script has a # comment line, an echo, exit 3, and an echo after that which
            // must not run.
            File.WriteAllText(Path.Combine(this.folder, "good.txt"), "# test\necho running\nexit 3\necho not reached\n");
            File.WriteAllText(Path.Combine(this.folder, "bad.txt"), "echo running\nmove 10\n");

            (int exitCode, string output) = this.Run("-SCRIPT good.txt");
            Assert.Equal(3, exitCode);
            Assert.Equal("running", output.Trim());

            (exitCode, output) = this.Run("-script bad.txt");
            Assert.Equal(255, exitCode); // -1 as a process exit code
            Assert.Equal("bad.txt(2): \"move 10\" is no command.", output.Trim());
        }

        [Fact]
        public void WithoutArgumentsTheConfigurationWindowOpens()
        {
            using (Process process = this.Start(string.Empty))
            {
                string windows = string.Empty;
                // Polls the X window tree every 200 ms, up to 100 times, until a window with this
                // quoted title appears.
                for (int i = 0; i < 100 && !windows.Contains("\"Lanrovel Smart Motor\""); i++)
                {
                    Thread.Sleep(200);
                    windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
                }

                // The program is killed before the assertion, so a failed check does not leave it
                // running.
                process.Kill();
                Assert.Contains("\"Lanrovel Smart Motor\"", windows);
            }
        }

        /// <summary>
        /// Runs Main in this process, as the window's fault has to come from its own thread.
        /// </summary>
        [Fact]
        public void AnUnhandledExceptionIsLoggedAndShown()
        {
            // The config home is saved so it can be restored afterwards, and pointing it at the
            // test folder makes the exception log land there.
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.folder);
            // Main is non-public and static, so it is taken by reflection from the program's
            // assembly.
            MethodInfo main = Type.GetType("Lanrovel.SmartMotor.Program, Lanrovel.SmartMotor").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            // Windows Forms needs a single-threaded apartment for its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            Form mainForm = WaitForForm("MainForm");
            // Invoke runs this on the program's UI thread, where the Paint handler throws on the
            // next paint, which Invalidate triggers.
            mainForm.Invoke(new Action(() =>
            {
                mainForm.Paint += (sender, e) => throw new InvalidOperationException("fault of the test");
                mainForm.Invalidate();
            }));
            Form dialog = WaitForForm("UnhandledExceptionForm");
            // The control texts are read through Invoke because the dialog belongs to the other
            // thread.
            string shown = (string)dialog.Invoke(new Func<string>(() => string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text))));
            dialog.Invoke(new Action(dialog.Close));
            mainForm.Invoke(new Action(mainForm.Close));
            thread.Join(10000);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);

            // Exactly one log file must exist, and its path must appear in the dialog text next to
            // the exception message.
            string log = Directory.GetFiles(Path.Combine(this.folder, "Lanrovel", "Lanrovel Smart Motor"), "UnhandledException_*.txt").Single();
            Assert.Contains("System.InvalidOperationException" + Environment.NewLine, File.ReadAllText(log));
            Assert.Contains("fault of the test", shown);
            Assert.Contains(log, shown);
        }

        private static Form WaitForForm(string typeName)
        {
            for (int i = 0; i < 100; i++)
            {
                // IsHandleCreated is required so that Invoke on the returned form works.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.IsHandleCreated);
                if (form != null)
                {
                    return form;
                }

                Thread.Sleep(100);
            }

            // Reached after 100 tries of 100 ms each, about 10 seconds.
            throw new TimeoutException(typeName + " did not open.");
        }

        private void WriteTag(int blocks, string password)
        {
            // Writes the uid line and the password line, then one line per block with four
            // two-digit hex values; & 0xFF wraps values above 255, so block 64 starts with 00
            // again.
            var lines = new[] { "uid=E004015012345678", "password=" + password }
                .Concat(Enumerable.Range(0, blocks).Select(b => string.Join(" ", Enumerable.Range(b * 4, 4).Select(v => (v & 0xFF).ToString("X2")))));
            File.WriteAllLines(Path.Combine(this.folder, "RfidTag.txt"), lines);
        }

        private Process Start(string arguments)
        {
            // The executable path is quoted in case it holds spaces, and the working folder is the
            // test folder, so relative names such as out.bin and good.txt resolve there.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanrovel.SmartMotor.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = this.folder,
            });
        }

        private (int ExitCode, string Output) Run(string arguments)
        {
            using (Process process = this.Start(arguments))
            {
                // All output is read before WaitForExit, so a full output pipe cannot block the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
