/*
 * Drives the Helper's downloads end to end: each test connects a device of the shared
 * LoaderFixture, builds a project, program or device application in the fixture's folder, runs
 * loader.Download with a transfer mode and the AdditionalDataKey values that mode reads, and then
 * checks what reached the device, a local folder or a vsftpd FtpServer. MotecApplication builds
 * the device applications with a manifest and IO-Link files and ages one entry, so they differ
 * only in the files each test passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrovel.ApplicationLoader;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;
using Xunit;
using Key = Lanrovel.ApplicationLoader.Helper.AdditionalDataKey;

namespace ApplicationLoader.Tests
{
    /// <summary>Jobs 3 to 6: the downloads of the Helper, as the program runs them, to the devices of the stand-in.</summary>
    [Collection(LoaderFixture.Collection)]
    public class DownloadTests
    {
        /// <summary>
        /// Shared by every test of the collection, so files the tests write all land under one
        /// folder and need distinct names.
        /// </summary>
        private readonly LoaderFixture loader;

        public DownloadTests(LoaderFixture loader)
        {
            this.loader = loader;
        }

        [Fact]
        public void ProjectFilesGoThroughTheBusServerByFtpWithABackupAndIntoALocalFolder()
        {
            IDevice controller = this.loader.Connect(LoaderFixture.Controller);
            // ApplicationData.xml maps PlcDesignerExport to the FTP folder "plc" and
            // VisiWinNetExport to "hmi"; the nested sub/lib.bin checks that subfolders are carried
            // along.
            string project = this.loader.Zip(
                "project.zip",
                ("ApplicationData.xml", "<ApplicationData PlcDesignerExportFolder=\"plc\" VisiWinNetExportFolder=\"hmi\" />"),
                ("PlcDesignerExport/app.bin", "PLC"),
                ("PlcDesignerExport/sub/lib.bin", "LIB"),
                ("VisiWinNetExport/screen.xml", "<Screen />"));

            // Application number 1 puts the export folders under /Application1 on the device, as
            // the read below shows.
            Assert.True(this.loader.Download(new Helper(), project, controller, new Dictionary<Key, string> { { Key.ApplicationNumber, "1" } }, NonBusServerCommunication.BusServer));
            Assert.Equal("LIB", this.loader.ReadFile(controller, "/Application1/PlcDesignerExport/sub/lib.bin"));

            string card = Path.Combine(this.loader.Folder, "card");
            // Local mode copies the export folders, with their own names, into the StorePath
            // folder.
            Assert.True(this.loader.Download(new Helper(), project, controller, new Dictionary<Key, string> { { Key.StorePath, card } }, NonBusServerCommunication.Local));
            Assert.Equal("<Screen />", File.ReadAllText(Path.Combine(card, "VisiWinNetExport", "screen.xml")));

            using (var ftp = new FtpServer(this.loader.Folder))
            {
                // Existing server content: the test expects plc/old.txt to be removed, while the
                // dot folder under plc and hmi/old.xml survive.
                ftp.Put("plc/old.txt", "old");
                ftp.Put("plc/.internal/keep.txt", "keep");
                ftp.Put("hmi/old.xml", "<Old />");
                string backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Lanrovel", "Backup");
                // Backups already present are remembered so the one this download makes can be
                // singled out; Single fails if none or several appear.
                var before = Directory.Exists(backups) ? Directory.GetFiles(backups) : new string[0];
                var ftpData = new Dictionary<Key, string> { { Key.Ip, "127.0.0.1:" + ftp.Port }, { Key.FtpUser, "anonymous" }, { Key.FtpPassword, "loader" }, { Key.BackupData, "1" } };

                Assert.True(this.loader.Download(new Helper(), project, controller, ftpData, NonBusServerCommunication.Ftp));

                // Paired by position with the paths; null means the server no longer has that
                // file.
                Assert.Equal(new[] { "PLC", "LIB", null, "keep", "<Screen />", "<Old />" }, new[] { "plc/app.bin", "plc/sub/lib.bin", "plc/old.txt", "plc/.internal/keep.txt", "hmi/screen.xml", "hmi/old.xml" }.Select(ftp.Get));
                string backup = Directory.GetFiles(backups).Except(before).Single();
                using (var zip = Ionic.Zip.ZipFile.Read(backup))
                {
                    // The backup holds the folders as they were before the download, each with an
                    // ExportFolderContent.xml, and leaves out the dot folder; names are sorted
                    // ordinally so the zip's entry order does not matter.
                    Assert.Equal(
                        new[] { "PlcDesignerExport/", "PlcDesignerExport/ExportFolderContent.xml", "PlcDesignerExport/old.txt", "VisiWinNetExport/", "VisiWinNetExport/ExportFolderContent.xml", "VisiWinNetExport/old.xml" },
                        zip.Entries.Select(entry => entry.FileName).OrderBy(name => name, StringComparer.Ordinal));
                }

                // Removed so a later run again finds exactly one new backup.
                File.Delete(backup);
            }
        }

        [Fact]
        public void AProjectWithoutPlcFilesStillPutsItsVisualisationFilesOnTheFtpServer()
        {
            IDevice controller = this.loader.Connect(LoaderFixture.Controller);
            // The PLC export holds only its ExportFolderContent.xml, no binaries.
            string project = this.loader.Zip(
                "hmi-only.zip",
                ("ApplicationData.xml", "<ApplicationData PlcDesignerExportFolder=\"plc\" VisiWinNetExportFolder=\"hmi\" />"),
                ("PlcDesignerExport/ExportFolderContent.xml", "<Content />"),
                ("VisiWinNetExport/panel.xml", "<Panel />"));

            using (var ftp = new FtpServer(this.loader.Folder))
            {
                ftp.Put("plc/old.txt", "old");
                var ftpData = new Dictionary<Key, string> { { Key.Ip, "127.0.0.1:" + ftp.Port }, { Key.FtpUser, "anonymous" }, { Key.FtpPassword, "loader" } };

                Assert.True(this.loader.Download(new Helper(), project, controller, ftpData, NonBusServerCommunication.Ftp));
                // Only the visualisation file is checked; what happens to plc/old.txt is left
                // open.
                Assert.Equal("<Panel />", ftp.Get("hmi/panel.xml"));
            }
        }

        [Fact]
        public void AProgramTakesItsCurveDataWhereTheDeviceHasNoSecondFlashAndACurveFileGoesDown()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.ProgramDrive);
            string program = this.loader.Write("program.bin", "PROGRAM");
            string curves = this.loader.Write("curves.lc9", "CURVES");

            // With Lc9File given, the curve file's content is appended to the program: "PROGRAM" +
            // "CURVES" gives "PROGRAMCURVES", and no separate /Curves.lc9 is written.
            Assert.True(this.loader.Download(new Helper(), program, drive, new Dictionary<Key, string> { { Key.Lc9File, curves } }, NonBusServerCommunication.BusServer));
            Assert.Equal("PROGRAMCURVES", this.loader.ReadFile(drive, "/Program.bin"));
            Assert.Null(this.loader.ReadFile(drive, "/Curves.lc9"));

            // An .lc7 file sent on its own, with no additional data, is written as /Curves.lc7.
            Assert.True(this.loader.Download(new Helper(), this.loader.Write("curves.lc7", "LC7"), drive, null, NonBusServerCommunication.BusServer));
            Assert.Equal("LC7", this.loader.ReadFile(drive, "/Curves.lc7"));
        }

        [Fact]
        public void ADeviceApplicationReplacesTheMotecFilesParameterisesTheIoLinkDeviceAndChangesTheFieldbus()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.Motec);
            string application = this.MotecApplication("application.lda", "IOFW67ARE0", ("USER_DATA", "user"), ("PLC_BOOT_APP", "boot"), ("Safety/parSafety.i7psf", "safety"));
            string log = Path.Combine(this.loader.Folder, "application.log");
            // The log's text is the failure message, so a failed download shows its log.
            Assert.True(this.loader.Download(new Helper(), application, drive, null, NonBusServerCommunication.BusServer, log), File.ReadAllText(log));

            // Paired by position: USER_DATA and IO_LINK_DATA are written, PLC_RETAIN_DATA is
            // absent, and Safety/parSafety.i7psf lands at the device's root without its folder.
            Assert.Equal(new[] { "user", null, "safety", "iolink" }, new[] { "/USER_DATA", "/PLC_RETAIN_DATA", "/parSafety.i7psf", "/IO_LINK_DATA" }.Select(file => this.loader.ReadFile(drive, file)));
            Assert.Equal((byte)'R', this.loader.Read(drive, new IndexId(8991, 5)));
            // Index 64 and value 0A0B are the Range variable of the Port1 file built in
            // MotecApplication.
            Assert.Equal("64:0=0A0B", this.loader.Read(drive, new IndexId(0x2D01, 4)));
            Assert.Equal((byte)2, this.loader.Read(drive, new IndexId(0x2D01, 3)));
            Assert.Contains("Writing the IO-Link parameter values (terminal 1)", File.ReadAllText(log));
        }

        /// <summary>The feature pattern "0x0010" is hexadecimal: bit 1, the PLC, is clear, so no PLC is stopped.</summary>
        [Fact]
        public void AMotecDriveWhosePatternHasNoPlcBitIsNotStoppedAndAnApplicationWithoutUserDataIsRefused()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.MotecWithoutPlc);
            string application = this.MotecApplication("nouser.lda", "IOFW68ATE0", ("PLC_BOOT_APP", "boot"));
            string log = Path.Combine(this.loader.Folder, "nouser.log");

            // The download fails, logs why, and writes no USER_DATA.
            Assert.False(this.loader.Download(new Helper(), application, drive, null, NonBusServerCommunication.BusServer, log));
            Assert.Contains("holds no user data", File.ReadAllText(log));
            Assert.Null(this.loader.ReadFile(drive, "/USER_DATA"));
        }

        [Fact]
        public void AMotecApplicationWithAnEmptyBootApplicationIsDownloaded()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.Motec);
            string application = this.MotecApplication("emptyboot.lda", "IOFW67ARE0", ("USER_DATA", "user"), ("PLC_BOOT_APP", string.Empty));
            string log = Path.Combine(this.loader.Folder, "emptyboot.log");

            // An empty PLC_BOOT_APP entry does not stop the download.
            Assert.True(this.loader.Download(new Helper(), application, drive, null, NonBusServerCommunication.BusServer, log), File.ReadAllText(log));
            Assert.Equal("user", this.loader.ReadFile(drive, "/USER_DATA"));
        }

        /// <summary>A device application with the manifest, an up-to-date IO_LINK_DATA and IO-Link port 1's file, and the files given.</summary>
        private string MotecApplication(string name, string encodedType, params (string Name, string Content)[] files)
        {
            // An IO-Link device description with one writable variable, whose index and value the
            // Motec test reads back from 0x2D01:4.
            const string Port = "<IODevice VendorId=\"310\" DeviceId=\"1025\" ProductName=\"Distance sensor\"><Variable Index=\"64\" Name=\"Range\" AccessRights=\"rw\" Value=\"0A0B\" /></IODevice>";
            // The given files come first, then the manifest with the encoded type, Port1 and
            // IO_LINK_DATA.
            string application = this.loader.Zip(name, files.Concat(new[] { ("ApplicationData.xml", "<ApplicationData EncodedType=\"" + encodedType + "\" />"), ("Port1", Port), ("IO_LINK_DATA", "iolink") }).ToArray());
            using (var zip = Ionic.Zip.ZipFile.Read(application))
            {
                // Dating Port1 an hour back makes it older than IO_LINK_DATA, which the summary
                // calls up to date; Save rewrites the archive in place.
                zip["Port1"].LastModified = DateTime.Now.AddHours(-1);
                zip.Save();
            }

            return application;
        }
    }
}
