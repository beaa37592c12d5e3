/*
 * These tests run the loader both in-process, through BatchLineParser, Helper and
 * Program.MessageHandler, and as a separate process through the shared LoaderFixture. The fixture
 * writes input files into its folder, runs the program with a command line and connects to the
 * simulated devices. Each download test writes a parameter-set file, runs the program, asserts
 * exit code 0 with the output as the failure message, and then reads codes back from the device to
 * see what arrived. xUnit runs the tests of one collection one after another, so they never use
 * the fixture at the same time.
 */
using System;
using System.IO;
using System.Linq;
using Lanrovel.ApplicationLoader;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;
using Xunit;

namespace ApplicationLoader.Tests
{
    /// <summary>Jobs 1 and 2: the batch line, and parameter sets (with their safety data) downloaded by the program started with mono.</summary>
    [Collection(LoaderFixture.Collection)]
    public class ProgramTests
    {
        /// <summary>
        /// xUnit injects this collection fixture, and one instance serves every test of the
        /// collection.
        /// </summary>
        private readonly LoaderFixture loader;

        public ProgramTests(LoaderFixture loader)
        {
            this.loader = loader;
        }

        [Fact]
        public void TheBatchLineIsReadIntoItsFieldsAndOneWithoutDataFileEndsWithItsError()
        {
            // The "-logfile" argument shows that a dash prefix and a lower-case key still fill
            // LogFile.
            BatchLineParserResult line = BatchLineParser.Parse(new[] { "/CmdFile=cmd.txt", "-logfile=run.log", "/Tag=T1", "/Connection=127.0.0.11", "/DataFile=set.gdc", "/LoaderPassword=secret" });

            Assert.True(line.Result);
            Assert.Equal(new[] { "cmd.txt", "run.log", "T1", "127.0.0.11", "set.gdc", "secret" }, new[] { line.CmdFile, line.LogFile, line.Tag, line.Connection, line.DataFile, line.LoaderPassword });
            // A three-part address does not throw: it returns the invalid-IP error number in
            // ResultValue.
            Assert.Equal(Helper.ErrorExBatchInvalidIp, BatchLineParser.Parse(new[] { "/Connection=127.0.0", "/DataFile=set.gdc" }).ResultValue);

            // Linux keeps the low byte of an exit code: 8001 is seen as 65.
            (int exitCode, string output) = this.loader.Run("/Connection=" + LoaderFixture.Drive);
            Assert.Equal(Helper.ErrorExBatchInvalidNumberOfParameters & 0xFF, exitCode);
            // The error text is still printed in full, so this check does not depend on the
            // platform.
            Assert.Contains(ApplicationLoaderTextHandler.GetErrorText(Helper.ErrorExBatchInvalidNumberOfParameters), output);

            (exitCode, output) = this.loader.Run("/Connection=127.0.0.99 /DataFile=" + this.loader.Write("none.gdc", "[ParameterSet 1]\n"));
            // A valid data file still ends with exit code 1 and the offline text when no device
            // answers at the address.
            Assert.Equal(1, exitCode);
            Assert.Contains(ApplicationLoaderTextHandler.GetErrorText(Helper.ErrorLzsIsOffline), output);
        }

        [Fact]
        public void AParameterSetGoesDownWithoutTheCommunicationCodesAndWithTheOemMotorCodeAddedBack()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.Drive);
            // The file's C00009=5 and C00125=4 must not reach the drive, which reads 2 and 3
            // afterwards. C00012=70000 is rejected and C00011/1 does not exist, but both only add
            // log lines and the run still succeeds.
            string set = this.loader.Write("set.gdc", "Source=Customer\n[ParameterSet 1]\nC00009/0=5\nC00125/0=4\nC00058/0=0\nC00011/0=3000\nC00012/0=70000\nC00011/1=5\n");
            string commands = this.loader.Write("set.txt", "MotorCommunicationParameterSetting=2\n");
            string log = Path.Combine(this.loader.Folder, "set.log");

            (int exitCode, string output) = this.loader.Run($"/Connection={LoaderFixture.Drive} /DataFile={set} /CmdFile={commands} /LogFile={log}");

            Assert.True(exitCode == 0, output);
            // The expected values pair by position with the codes: C00011 reads 3000, C00058 reads
            // 0, and so on.
            Assert.Equal(new[] { 3000, 0, 2, 3, 1, 0 }, new[] { new CodeId(11), new CodeId(58), new CodeId(9), new CodeId(125), new CodeId(40), new CodeId(130) }
                .Select(id => Convert.ToInt32(this.loader.Read(drive, id))));
            string logged = File.ReadAllText(log);
            Assert.Contains("Add parameter: C00058/0 to selection", logged);
            Assert.Contains("Acceleration time: the value 70000 is not valid.", logged);
            Assert.Contains("C00011/1: the device has no such parameter (value 5).", logged);

            var helper = new Helper();
            var messageHandler = new Program.MessageHandler(new OldStyleLogFile(null));
            // Saving uses a fresh Helper and a handler whose log file is null. WaitForFinish
            // blocks on the first transfer until it ends, and only then does C00002/1 read 1.
            Assert.True(helper.SaveParameterSets(drive, messageHandler));
            messageHandler.WaitForFinish(helper.TransferProcess.Transfers[0]);
            Assert.Equal(1, Convert.ToInt32(this.loader.Read(drive, new CodeId(2, 1))));
        }

        /// <summary>The device without the folder /NVM/safety refuses the safety data.</summary>
        [Fact]
        public void TheSafetyDataOfAParameterSetGoDownAfterItAndADeviceRefusingThemEndsTheProgramWith1()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.Drive);
            this.loader.Write("safe/Safety/SafePar.ssf", "SAFETY");
            this.loader.Write("safe/Safety/SafePWD.pwd", "PASSWORD");
            string set = this.loader.Write("safe/set.gdc", "Source=Customer\n[ParameterSet 1]\nC00011/0=2000\n");

            (int exitCode, string output) = this.loader.Run($"/Connection={LoaderFixture.Drive} /DataFile={set}");

            Assert.True(exitCode == 0, output);
            // The two safety files land under /NVM/safety with their names kept, and their
            // contents read back unchanged.
            Assert.Equal(new[] { "SAFETY", "PASSWORD" }, new[] { "/NVM/safety/SafePar.ssf", "/NVM/safety/SafePWD.pwd" }.Select(file => this.loader.ReadFile(drive, file)));
            // A device that refuses the safety data ends the whole run with exit code 1.
            Assert.Equal(1, this.loader.Run($"/Connection={LoaderFixture.ProgramDrive} /DataFile={set}").ExitCode);
        }

        [Fact]
        public void TheFirstSetOfAnI500sCustomerParameterSetGoesDownAndIsSaved()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.I500);
            string set = this.loader.Write("i500.gdc", "Source=Customer\nEncodedType=IOFW51AR10\n[ParameterSet 1]\nI6080=4000\nI6083:0=250\n[ParameterSet 2]\nI6080=5000\n");

            (int exitCode, string output) = this.loader.Run($"/Connection={LoaderFixture.I500} /DataFile={set}");

            Assert.True(exitCode == 0, output);
            // Only set 1 reaches the drive: I6080 reads 4000, not set 2's 5000, and I6083:0 maps
            // to index 0x6083 subindex 0.
            Assert.Equal(new[] { 4000, 250, 1 }, new ParameterId[] { new IndexId(0x6080, 0), new IndexId(0x6083, 0), new CodeId(2, 1) }.Select(id => Convert.ToInt32(this.loader.Read(drive, id))));
        }

        [Fact]
        public void NothingIsDownloadedToADeviceWhoseControllerCannotBeInhibited()
        {
            IDevice drive = this.loader.Connect(LoaderFixture.DriveWithoutInhibit);
            var helper = new Helper();
            string error = null;
            // The handler keeps the last message of type 4, and messages of any other type leave
            // error unchanged.
            helper.Message += (type, message, number) => error = type == 4 ? message : error;

            Assert.False(this.loader.Download(helper, this.loader.Write("locked.gdc", "[ParameterSet 1]\nC00011/0=3000\n"), drive, null, Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model.NonBusServerCommunication.BusServer));
            Assert.Equal("The controller could not be inhibited.", error);
            // C00011 still reads 1500, not the file's 3000, so nothing was written.
            Assert.Equal(1500, Convert.ToInt32(this.loader.Read(drive, new CodeId(11))));
        }
    }
}
