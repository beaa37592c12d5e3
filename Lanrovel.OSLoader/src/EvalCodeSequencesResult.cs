using System.Collections.Generic;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.OpcUaClient.Errors;

namespace Lanrovel.OSLoader
{
    /// <summary>The outcome of a sequence of device code reads and writes.</summary>
    internal class EvalCodeSequencesResult
    {
        /// <summary>True when the connection to the device was open.</summary>
        public bool Connected { get; set; }

        /// <summary>True when every read passed its check and every awaited write succeeded.</summary>
        public bool MasterResult { get; set; }

        public OpcUaError ExtendedConnectionError { get; set; }

        /// <summary>True when the channel addresses the device by index instead of code.</summary>
        public bool IndexAsId { get; set; }

        /// <summary>The reads in order; empty when nothing was read.</summary>
        public ReadOnlyCollection<IResult<IItemDefinition, object>> ReadResults { get; set; } = new ReadOnlyCollection<IResult<IItemDefinition, object>>(new IResult<IItemDefinition, object>[0]);

        public ReadOnlyCollection<IResult<IItemDefinition, bool>> WriteResults { get; set; } = new ReadOnlyCollection<IResult<IItemDefinition, bool>>(new IResult<IItemDefinition, bool>[0]);

        public Dictionary<IItemDefinition, CodeDescriptionTag> ItemCodeDescriptionManagement { get; set; }
    }
}
