using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.ApplicationLoader
{
    /// <summary>
    /// The start of the Application Loader: one batch line, one download of its data file to the device at
    /// its connection. The command file, where given, holds the download's settings, a "Name=value" a line:
    /// the names of <see cref="Helper.AdditionalDataKey"/>, Communication (BusServer, Ftp or Local),
    /// StartController and EnableController. A parameter set's safety data are loaded after its download.
    /// The exit code is 0 when the download succeeded, 1 when it (or its safety data) failed or was refused,
    /// the error number of a batch line that is not valid.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            BatchLineParserResult line = BatchLineParser.Parse(args);
            if (!line.Result)
            {
                Console.Error.WriteLine(ApplicationLoaderTextHandler.GetErrorText(line.ResultValue));
                return line.ResultValue;
            }

            new ApplicationLoaderStartUp().InitializeSystem(null);
            var logFile = new OldStyleLogFile(line.LogFile);
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(line.CmdFile))
            {
                if (!File.Exists(line.CmdFile))
                {
                    return Fail(logFile, Helper.ErrorBatchErrOpenScript);
                }

                foreach (string[] setting in File.ReadAllLines(line.CmdFile).Select(text => text.Split(new[] { '=' }, 2)).Where(setting => setting.Length == 2))
                {
                    settings[setting[0].Trim()] = setting[1].Trim();
                }
            }

            var communication = SystemManager.GetService<ICommunication>();
            var opened = new List<IChannel>();
            try
            {
                IDevice device = Connect(communication, opened, line.Connection);
                return device == null ? Fail(logFile, Helper.ErrorLzsIsOffline) : Download(line, settings, device, logFile);
            }
            finally
            {
                // The adapters close their channels and end the channels' streams, also where another
                // program still holds a channel open, so the program can end.
                opened.Select(channel => channel.CommunicationAdapter).Distinct().ToList().ForEach(adapter => adapter.ShutDown());
            }
        }

        private static int Download(BatchLineParserResult line, Dictionary<string, string> settings, IDevice device, OldStyleLogFile logFile)
        {
            var additionalData = Enum.GetValues(typeof(Helper.AdditionalDataKey)).Cast<Helper.AdditionalDataKey>()
                .Where(key => settings.ContainsKey(key.ToString())).ToDictionary(key => key, key => settings[key.ToString()]);
            var communication = settings.TryGetValue("Communication", out string text) ? (NonBusServerCommunication)Enum.Parse(typeof(NonBusServerCommunication), text, true) : NonBusServerCommunication.BusServer;
            var helper = new Helper();
            helper.Message += (type, message, error) => Console.WriteLine(message);
            var messageHandler = new MessageHandler(logFile);
            ITransfer transfer = helper.DoDownload(line.DataFile, Setting(settings, "StartController"), Setting(settings, "EnableController"), device, additionalData, communication, messageHandler, logFile);
            if (transfer == null)
            {
                return Fail(logFile, Helper.ErrorErrDownload);
            }

            messageHandler.WaitForFinish(transfer);

            // The safety data that a parameter set's download kept go to the device after it.
            return helper.TransferProcess.Successful && (helper.SafetyDataStore == null || helper.LoadSafetyData(device)) ? 0 : Fail(logFile, Helper.ErrorErrDownload);
        }

        private static bool Setting(Dictionary<string, string> settings, string name)
        {
            return settings.TryGetValue(name, out string value) && bool.Parse(value);
        }

        private static int Fail(OldStyleLogFile logFile, int error)
        {
            Console.Error.WriteLine(logFile.WriteLogLineInternalError(Helper.LogidDownload, error.ToString(CultureInfo.InvariantCulture), error));
            return 1;
        }

        /// <summary>The device at the address, on the first channel that reaches it; null where none does.</summary>
        private static IDevice Connect(ICommunication communication, List<IChannel> opened, string address)
        {
            foreach (IChannel channel in SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels())
            {
                bool open = !communication.Open(channel).HasError;
                if (open)
                {
                    opened.Add(channel);
                }

                IResult<IChannel, IConnection> connection = open ? communication.CreateConnection(channel, address) : null;
                IDevice device = connection == null || connection.HasError ? null : SystemManager.GetService<IDeviceManager>().CreateDevice(connection.ResultObject);
                if (device != null)
                {
                    return device;
                }
            }

            return null;
        }

        /// <summary>Writes the transfer's progress, errors and messages to the console and the log, in the loader's texts.</summary>
        internal sealed class MessageHandler : ITransferMessageHandler
        {
            private readonly OldStyleLogFile logFile;
            private readonly HashSet<ITransfer> finished = new HashSet<ITransfer>();

            public MessageHandler(OldStyleLogFile logFile)
            {
                this.logFile = logFile;
            }

            public void NotifyProgress(ITransfer transfer, int current, int maximum, string text)
            {
                string progress = Helper.GetNotifyProgressTextFromResource(text).Text;
                Console.WriteLine(this.logFile.WriteLogLineInternalInfo(Helper.LogidDownload, string.Format(CultureInfo.InvariantCulture, "{0}/{1} {2}", current, maximum, string.IsNullOrEmpty(progress) ? text : progress)));
            }

            public void NotifyError(ITransfer transfer, string error)
            {
                Console.Error.WriteLine(this.logFile.WriteLogLineInternalError(Helper.LogidDownload, Helper.GetErrorObjectTextFromResource(error).Text));
            }

            public void NotifyMessage(ITransfer transfer, string message, bool isWarning)
            {
                Console.WriteLine(isWarning ? this.logFile.WriteLogLineInternalWarning(Helper.LogidDownload, message) : this.logFile.WriteLogLineInternalInfo(Helper.LogidDownload, message));
            }

            public void NotifyFinished(ITransfer transfer)
            {
                lock (this.finished)
                {
                    this.finished.Add(transfer);
                    Monitor.PulseAll(this.finished);
                }
            }

            public void WaitForFinish(ITransfer transfer)
            {
                lock (this.finished)
                {
                    while (!this.finished.Contains(transfer))
                    {
                        Monitor.Wait(this.finished);
                    }
                }
            }
        }
    }
}
