using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>
    /// Reads the command line of a batch run for one kind of device: the firmware file, the device
    /// to reach and how, and the log file.
    /// </summary>
    public interface ICommandLineParser
    {
        /// <summary>0 when the arguments can run, otherwise the number of the fault.</summary>
        int RunValidation(string[] args);

        string CommunicationType { get; }

        string LfwFile { get; }

        string CommunicationDefine { get; }

        int BaudRateBootstrap { get; }

        int BaudRateTransfer { get; }

        string FtpUser { get; }

        string FtpPassword { get; }

        string LogFile { get; }

        string ResultFile { get; }

        IDictionary<string, bool> NonDefaultArguments { get; }

        int ResetTimeout { get; }

        ReadOnlyCollection<int> AdditionalIntData { get; }

        ReadOnlyCollection<string> AdditionalStringData { get; }

        Credentials Credentials { get; }
    }
}
