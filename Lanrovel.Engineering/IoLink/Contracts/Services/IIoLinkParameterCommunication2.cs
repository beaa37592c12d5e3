using System;
using System.Collections.Generic;
using Iodd.Abstractions;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;
using Lanrovel.Engineering.IoLink.Contracts.Model;
using Lanrovel.Engineering.IoLink.Contracts.Model.ResultsAndErrors;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.IoLink.Contracts.Services
{
    /// <summary>Reads and writes the variables of IO-Link devices through their master's SMI.</summary>
    public interface IIoLinkParameterCommunication2
    {
        /// <summary>The device's SMI; null where it has none.</summary>
        SmiAccessParameter GetSmiAccessParameter(IDevice device);

        /// <summary>
        /// Writes the values with write access to the IO-Link device on the port, one request each,
        /// showing the IO-Link device state given while it writes; stops where the token is aborted.
        /// </summary>
        WriteBlockResult WriteBlock(IList<IoLinkParameterValue> values, SmiAccessParameter smiAccessParameter, int terminalNumber, IoLinkDeviceDescription deviceDescription, CancelationToken cancelationToken, IProgress<Percentage> progress, int deviceState);
    }
}
