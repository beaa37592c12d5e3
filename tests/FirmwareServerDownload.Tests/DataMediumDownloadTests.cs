/*
 * Runs the batch program with TargetDir set to a folder. Firmware.Write puts ism.lfw and
 * firmware.zip into the home folder, which is passed both as the home and as the working folder.
 * The firmware's files, including the archive's entries in their subfolders, are copied to the
 * medium folder.
 */
using System;
using System.IO;
using Xunit;

namespace FirmwareServerDownload.Tests
{
    /// <summary>
    /// The batch run to a removable data medium (TargetDir=FOLDER): no device is read, the firmware's
    /// files go to the folder, an archive's entries in their folders.
    /// </summary>
    public class DataMediumDownloadTests : IDisposable
    {
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareServerDownload" + Guid.NewGuid().ToString("N"))).FullName;

        private string Medium => Path.Combine(this.home, "medium");

        public void Dispose()
        {
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void TheFirmwareGoesOntoTheMediumWithTheArchivesFolders()
        {
            Firmware.Write(this.home);
            Directory.CreateDirectory(this.Medium);

            // The "i900" type and the TargetDir= argument select the medium instead of a device;
            // run.log receives the log.
            var (exitCode, output) = BatchProgram.Run(this.home, this.home, $"i900 ism.lfw TargetDir={this.Medium} run.log");

            Assert.True(exitCode == 0, output);
            // app.bin keeps its full 70000 bytes, and web/index.html keeps its folder from the
            // archive.
            Assert.Equal(70000, new FileInfo(Path.Combine(this.Medium, "app.bin")).Length);
            Assert.Equal(4, new FileInfo(Path.Combine(this.Medium, "web", "index.html")).Length);
            Assert.Equal(4, new FileInfo(Path.Combine(this.Medium, "defaults.par")).Length);
        }

        [Fact]
        public void ABrokenArchiveStopsTheDownloadBeforeAFileIsWritten()
        {
            Firmware.Write(this.home);
            string archive = Path.Combine(this.home, "firmware.zip");
            byte[] data = File.ReadAllBytes(archive);
            // Cutting the archive in half breaks it.
            Array.Resize(ref data, data.Length / 2);
            File.WriteAllBytes(archive, data);
            Directory.CreateDirectory(this.Medium);

            var (exitCode, output) = BatchProgram.Run(this.home, this.home, $"i900 ism.lfw TargetDir={this.Medium} run.log");

            // Exit code 11 with an empty medium means the archive is checked before any file is
            // copied.
            Assert.True(exitCode == 11, output);
            Assert.Empty(Directory.GetFileSystemEntries(this.Medium));
            Assert.Contains("Checksum error: firmware.zip", File.ReadAllText(Path.Combine(this.home, "run.log")));
        }
    }
}
