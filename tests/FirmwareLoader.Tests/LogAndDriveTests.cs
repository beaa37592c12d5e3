/*
 * Checks the program's log file and how drives are classified, each test in its own folder under
 * the temp path that Dispose deletes. Batch runs with a missing firmware file must leave
 * fixed-layout error lines in FirmwareLoader.log. An oversized log must be archived or deleted as
 * soon as an OldStyleLogFile opens it. No non-removable drive of the machine may count as USB.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lanrovel.OSLoader;
using Lanrovel.OSLoader.Contracts;
using Xunit;

namespace FirmwareLoader.Tests
{
    /// <summary>The log file FirmwareLoader.log and the USB drive detection.</summary>
    public class LogAndDriveTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets an empty folder; the "N"
        /// format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareLoader" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // The delete is recursive, so it also removes the log folders and archives that the
            // runs create.
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void ABatchRunWritesItsResultToFirmwareLoaderLogInTheOldStyle()
        {
            // Running twice shows that a second run appends to the same log: both error lines are
            // counted below.
            Assert.Equal(10, FirmwareLoaderProgram.Run(this.home, "9400 missing.lfw 1").ExitCode);
            Assert.Equal(10, FirmwareLoaderProgram.Run(this.home, "9400 missing.lfw 1").ExitCode);

            string[] lines = File.ReadAllLines(Path.Combine(this.home, "Lanrovel", "Logs", "FirmwareLoader", "FirmwareLoader.log"));
            // Each entry has the 0000h prefix, the level padded to ten characters, a dd.MM.yyyy
            // timestamp, the message and the exit code after a final bar.
            var line = new Regex(@"^0000h\| ERROR     \| \d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\| Firmware check of missing.lfw: code 10\.\| 10$");
            Assert.Equal(2, lines.Count(l => line.IsMatch(l)));
            // Single throws unless exactly one line starts with "+", so two runs must produce only
            // one separator: 18 plus signs, the timestamp, then 69 plus signs.
            Assert.Matches(@"^\+{18} \d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d \+{69}$", lines.Single(l => l.StartsWith("+")));
        }

        [Fact]
        public void ALogOverItsSizeIsArchivedOrDeletedWhenOpened()
        {
            string log = Path.Combine(this.home, "FirmwareLoader.log");
            // 2048 bytes is over the size limit of 1 passed next, whatever unit that limit uses.
            File.WriteAllText(log, new string('x', 2048));
            // With true, the oversized log is renamed to a FirmwareLoader_*.log archive, and the
            // new entry starts a fresh file.
            new OldStyleLogFile(this.home, 1, true).WriteLogLineInternalInfo(0, "kept", 0);
            Assert.Single(Directory.GetFiles(this.home, "FirmwareLoader_*.log"));
            Assert.Contains("| kept| 0", File.ReadAllText(log));

            File.WriteAllText(log, new string('x', 2048));
            // The constructor alone triggers the size check. With false, the old content is
            // deleted rather than archived, so the archive count stays at one.
            new OldStyleLogFile(this.home, 1, false);
            Assert.Single(Directory.GetFiles(this.home, "FirmwareLoader_*.log"));
            Assert.DoesNotContain("xxx", File.ReadAllText(log));
        }

        [Fact]
        public void NoneOfThisMachinesDrivesIsAUsbDrive()
        {
            // Only fixed, network, optical and similar drives are kept. NotEmpty makes the test
            // fail rather than pass vacuously on a machine that lists no such drive.
            DriveInfo[] drives = DriveInfo.GetDrives().Where(drive => drive.DriveType != DriveType.Removable).ToArray();
            Assert.NotEmpty(drives);
            Assert.All(drives, drive => Assert.False(new DriveInfoEx(drive).IsUsb));
        }
    }
}
