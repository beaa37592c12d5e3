/*
 * Checks the firmware loader's batch command line. Whole command lines go through
 * FirmwareLoaderProgram.Run, which yields an exit code and output text. Arguments are also passed
 * straight to each family's validation class, whose RunValidation returns a code and fills
 * properties such as the connection type, credentials and switches. Element 0 of each array takes
 * the program's place. Each test gets a fresh temporary home folder, deleted afterwards.
 */
using System;
using System.IO;
using Lanrovel.OSLoader.LocalBatchValidationStrategies;
using Xunit;

namespace FirmwareLoader.Tests
{
    /// <summary>The batch command line: program, device family, firmware file, target, settings, log file, switches.</summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test and calls Dispose after each, so every test has its
        /// own folder.
        /// </summary>
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareLoader" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(this.home, true);
        }

        [Fact]
        public void HelpAndFaultyArgumentsGiveTheirCodesAndMessages()
        {
            (int code, string output) = FirmwareLoaderProgram.Run(this.home, "8400 /?");
            // The help switch returns code 1 and lists the device families.
            Assert.Equal(1, code);
            Assert.Contains("DEVICE: 8400, 9400, GlobalDrive", output);

            (code, output) = FirmwareLoaderProgram.Run(this.home, "9400 fw.lfw COM1");
            // A 9400 with a COM port target gives code 3 and this exact message.
            Assert.Equal(3, code);
            Assert.Equal("The command line is not valid (code 3).", output.Trim());

            (code, output) = FirmwareLoaderProgram.Run(this.home, "i900 fw.lfw 10.0.0.5");
            Assert.Equal(2, code);

            (code, output) = FirmwareLoaderProgram.Run(this.home, "i700 fw.lfw 10.0.0.5");
            // An unknown family also gives code 2, with a message naming it.
            Assert.Equal(2, code);
            Assert.StartsWith("Unknown device family: i700", output);
        }

        [Fact]
        public void TheI900TargetAndSwitchesChooseTheConnection()
        {
            var parser = new BatchValidationI900();
            // Family, firmware file, an IP address and a log file are enough here, and they
            // default to SFTP with user "sftp" and a 120 reset timeout.
            Assert.Equal(0, parser.RunValidation(new[] { "x", "i900", "fw.lfw", "10.0.0.5", "log.txt" }));
            Assert.Equal("SFTP", parser.CommunicationType);
            Assert.Equal("sftp", parser.FtpUser);
            Assert.Equal(120, parser.ResetTimeout);

            // This family name gives OPCUA, and the two arguments after the log file become the
            // credentials.
            Assert.Equal(0, parser.RunValidation(new[] { "x", "-c500batch", "fw.lfw", "10.0.0.5", "log.txt", "user", "secret" }));
            Assert.Equal("OPCUA", parser.CommunicationType);
            Assert.Equal("user", parser.Credentials.Username);

            // The TargetDir= prefix selects removable media, and the text after it becomes the
            // define.
            Assert.Equal(0, parser.RunValidation(new[] { "x", "i900", "fw.lfw", "TargetDir=/media/stick", "log.txt" }));
            Assert.Equal("RemovableDataMedia", parser.CommunicationType);
            Assert.Equal("/media/stick", parser.CommunicationDefine);

            // "controller" before the address gives Controller_SFTP. In a later position, as on
            // the next line, the same word gives code 2.
            Assert.Equal(0, parser.RunValidation(new[] { "x", "i900", "fw.lfw", "controller", "10.0.0.5", "log.txt" }));
            Assert.Equal("Controller_SFTP", parser.CommunicationType);
            Assert.Equal(2, parser.RunValidation(new[] { "x", "i900", "fw.lfw", "10.0.0.5", "Controller", "u", "log.txt" }));
        }

        [Fact]
        public void TargetsAndNumbersAreCheckedPerFamily()
        {
            // usbonboard gives code 6 for this family, while a host name gives 2.
            Assert.Equal(6, new BatchValidationI500Motec().RunValidation(new[] { "x", "i500Motec", "fw.lfw", "usbonboard" }));
            Assert.Equal(2, new BatchValidationI500Motec().RunValidation(new[] { "x", "i500Motec", "fw.lfw", "device.local" }));
            // A second baud rate gives code 3.
            Assert.Equal(3, new BatchValidationI300().RunValidation(new[] { "x", "i300", "fw.lfw", "Diag", "9600", "115200" }));
            // "fast" is not an accepted value here and gives code 2.
            Assert.Equal(2, new BatchValidationGlobalDrive().RunValidation(new[] { "x", "GlobalDrive", "fw.lfw", "COM1", "fast" }));

            var parser8400 = new BatchValidation8400();
            // The trailing numbers 5 and 6 are gathered into AdditionalIntData.
            Assert.Equal(0, parser8400.RunValidation(new[] { "x", "8400", "fw.lfw", "10.0.0.5", "user", "pw", "log.txt", "5", "6" }));
            Assert.Equal("FTP", parser8400.CommunicationType);
            Assert.Equal(new[] { 5, 6 }, parser8400.AdditionalIntData);
            // This address and baud rate combination gives code 3.
            Assert.Equal(3, parser8400.RunValidation(new[] { "x", "8400", "fw.lfw", "0.0.0.5", "9600" }));
        }

        [Fact]
        public void ASwitchGivenTwiceIsTakenOnce()
        {
            var parser = new BatchValidation9400();
            // The switch is matched without regard to case and stored under its upper-case key.
            // Even placed before the file, it does not disturb LfwFile.
            Assert.Equal(0, parser.RunValidation(new[] { "x", "9400", "DisableTypeCheck", "fw.lfw", "1", "disabletypecheck" }));
            Assert.True(parser.NonDefaultArguments["DISABLETYPECHECK"]);
            Assert.Equal("fw.lfw", parser.LfwFile);
        }
    }
}
