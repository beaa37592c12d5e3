using System;
using System.Collections.Generic;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.OSLoader;
using Lanrovel.OSLoader.LocalBatchValidationStrategies;
using Lanrovel.OSLoader.Properties;

namespace OSLExe
{
    /// <summary>
    /// The batch run: the command line (program, device family, firmware file, target, ...) is read
    /// by the validation strategy of the family, then the device is checked against the firmware and,
    /// when it fits, the firmware is loaded into it.
    /// </summary>
    internal static class BatchRun
    {
        private static readonly Dictionary<string, Func<ICommandLineParser>> Parsers = new Dictionary<string, Func<ICommandLineParser>>(StringComparer.OrdinalIgnoreCase)
        {
            { "8400", () => new BatchValidation8400() },
            { "9400", () => new BatchValidation9400() },
            { "GlobalDrive", () => new BatchValidationGlobalDrive() },
            { "i300", () => new BatchValidationI300() },
            { "i500Motec", () => new BatchValidationI500Motec() },
            { "i900", () => new BatchValidationI900() },
            { "c500batch", () => new BatchValidationI900() },
        };

        /// <summary>Runs the command line, whose first entry is the program; gives the exit code.</summary>
        public static int Run(string[] commandLine)
        {
            string family = commandLine.Length > 1 ? commandLine[1].TrimStart('/', '-') : string.Empty;
            if (!Parsers.TryGetValue(family, out Func<ICommandLineParser> createParser))
            {
                Console.WriteLine(Resources.Batch_UnknownDevice, family);
                Console.WriteLine(Resources.Batch_Help);
                return 2;
            }

            ICommandLineParser parser = createParser();
            int code = parser.RunValidation(commandLine);
            if (code == 1)
            {
                Console.WriteLine(Resources.Batch_Help);
                return code;
            }

            // 6 only tells that the onboard USB connection is taken.
            if (code != 0 && code != 6)
            {
                Console.WriteLine(Resources.Batch_InvalidArguments, code);
                return code;
            }

            if (!string.IsNullOrEmpty(parser.LogFile))
            {
                FirmwareLoaderStartUp.LogFile = new OldStyleLogFile();
                FirmwareLoaderStartUp.LogFile.OpenLogFile(parser.LogFile);
            }

            FirmwareLoaderStartUp.DisableCodeBasedChecks = parser.NonDefaultArguments.ContainsKey("DisableTypeCheck");
            IFirmwareProvider provider = SystemManager.GetService<IFirmwareProvider>();
            IFirmware firmware = provider.OpenFirmware(parser.LfwFile);
            int result = (int)ReturnCode.FtUnknown;
            Dictionary<CodeDescriptionTag, object> onlineValues = null;
            if (firmware == null)
            {
                Console.WriteLine(Resources.Batch_NoFirmware, parser.LfwFile);
            }
            else
            {
                result = HeadlessServices.InfoCodeCheck(provider, firmware, parser.CommunicationType, parser.CommunicationDefine,
                    provider.GetCommunicationChannelName(firmware, parser.CommunicationType), parser.Credentials, out _, out onlineValues);
            }

            string text = string.Format(Resources.Batch_CheckResult, parser.LfwFile, result);
            Console.WriteLine(text);
            if (result == (int)ReturnCode.NoError)
            {
                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, text, 0);
            }
            else
            {
                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(0, text, result);
                return result;
            }

            // The login of the file transfer: the OPC UA user's, else the FTP user (SFTP: "sftp") with the FTP password.
            result = DownloadStart.Run(firmware, parser.CommunicationType, parser.CommunicationDefine,
                parser.Credentials ?? new Credentials(parser.FtpUser, parser.FtpPassword), parser.ResetTimeout, onlineValues,
                baudRateBootstrap: parser.BaudRateBootstrap, baudRateTransfer: parser.BaudRateTransfer);
            Console.WriteLine(Resources.Batch_DownloadResult, parser.LfwFile, parser.CommunicationDefine, result);
            return result;
        }
    }
}
