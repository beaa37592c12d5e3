/*
 * Gives the IO-Link functions of a device by looking up its port parameters through the index
 * parameter manager. A device counts as an IO-Link master when any of ports 1 to 8 has a subindex
 * 1 parameter. The public constructor makes a factory with no device. GetFunctionStrategy and
 * GetDeviceCapabilities hand out instances bound to one device, and GetTerminalCapabilities needs
 * such an instance. Identification reads subindices 1 and 2 of a port, and WriteBlock sends each
 * writable value as one text write to the port's subindex 4.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Engineering.ComponentModel.FunctionStrategies;
using Iodd.Abstractions;
using Iodd.Abstractions.VariableDescription;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;
using Lanrovel.Engineering.IoLink.Contracts.Model;
using Lanrovel.Engineering.IoLink.Contracts.Model.ResultsAndErrors;
using Lanrovel.Engineering.IoLink.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Model.Device;

namespace Engineering.Implementations.IoLink
{
    /// <summary>
    /// The IO-Link master of devices whose description has the objects of IO-Link ports: port n (1 to 8)
    /// at index 0x2D00 + n, subindex 1 the connected device's vendor id, 2 its device id, 3 the port's
    /// backup method, 4 the SMI's write request ("index:subindex=value in hex digits").
    /// </summary>
    internal sealed class IoLinkMaster : ITerminalFunctionIdentification, IIoLinkParameterCommunication2, IIoLinkFunctionStrategy, IIoLinkDeviceCapabilities, IFunctionStrategyFactory
    {
        /// <summary>
        /// Port n lives at this index plus n, so port 1 is 0x2D01 and port 8 is 0x2D08.
        /// </summary>
        private const int PortBaseIndex = 0x2D00;
        private const int Ports = 8;
        private readonly IDevice device;

        public IoLinkMaster()
        {
        }

        private IoLinkMaster(IDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Fetched from the system manager on each use, not held in a field.
        /// </summary>
        private static IIndexParameterManager ParameterManager => SystemManager.GetService<IIndexParameterManager>();

        /// <summary>The IO-Link function of a device with IO-Link ports.</summary>
        public TStrategyType GetFunctionStrategy<TStrategyType>(object context)
            where TStrategyType : class, IFunctionStrategy
        {
            // Null unless the context is a device with at least one port; the as-cast also yields
            // null when TStrategyType is not one of the interfaces this class implements.
            return context is IDevice found && GetSmiAccess(found) != null ? new IoLinkMaster(found) as TStrategyType : null;
        }

        public IIoLinkDeviceCapabilities GetDeviceCapabilities(IDevice device)
        {
            return new IoLinkMaster(device);
        }

        public ITerminalCapabilities GetTerminalCapabilities(int terminalNumber)
        {
            // Null when the port has no subindex 1. Otherwise the backup method address is given
            // only where subindex 3 exists, e.g. terminal 2 gives IndexId(0x2D02, 3).
            return HasPort(this.device, terminalNumber) ? new TerminalCapabilities(terminalNumber, Port(this.device, terminalNumber, 3) == null ? null : new IndexId(PortBaseIndex + terminalNumber, 3)) : null;
        }

        public TerminalIdentifierValues DetermineIdentifierValues(IDevice device, int terminalNumber)
        {
            // Vendor id from subindex 1 and device id from subindex 2; either is null where the
            // parameter is missing or its read fails.
            return new TerminalIdentifierValues(ReadNumber(device, terminalNumber, 1), ReadNumber(device, terminalNumber, 2));
        }

        public SmiAccessParameter GetSmiAccessParameter(IDevice device)
        {
            return GetSmiAccess(device);
        }

        public WriteBlockResult WriteBlock(IList<IoLinkParameterValue> values, SmiAccessParameter smiAccessParameter, int terminalNumber, IoLinkDeviceDescription deviceDescription, CancelationToken cancelationToken, IProgress<Percentage> progress, int deviceState)
        {
            // The request parameter is found from the SMI access's own base index, not from the
            // constant.
            IParameter request = ParameterManager.GetIndexParameter(smiAccessParameter.Device, smiAccessParameter.PortBaseIndex + terminalNumber, 4);
            // Read-only values are skipped, so they are neither written nor counted towards
            // progress.
            var writable = values.Where(value => value.Parameter.AccessRights != AccessRights.ReadOnly).ToList();
            for (int written = 0; written < writable.Count; written++)
            {
                IoLinkParameterValue value = writable[written];
                // Each value byte becomes two upper-case hex digits, so bytes 0x0A and 0xFF give
                // "0AFF" after the equals sign.
                string text = string.Format(CultureInfo.InvariantCulture, "{0}:{1}={2}", value.Parameter.Index, value.Parameter.SubIndex, string.Concat(value.Value.Select(part => part.ToString("X2", CultureInfo.InvariantCulture))));
                // Stops at the first missing request parameter, abort or write error and reports
                // failure; values written before stay written. With no writable values the loop
                // never runs, so the result is success even without a request parameter.
                if (request == null || cancelationToken?.IsAborted == true || ParameterManager.Write(ParameterManager.CreateParameterValue(request, text)).HasError)
                {
                    return new WriteBlockResult(WriteBlockResult.CondensedResultValues.Failed);
                }

                // Integer percentage of values sent so far: with three values it reports 33, 66
                // and 100.
                progress?.Report(new Percentage((written + 1) * 100 / writable.Count));
            }

            return new WriteBlockResult(WriteBlockResult.CondensedResultValues.Success);
        }

        private static SmiAccessParameter GetSmiAccess(IDevice device)
        {
            // Probes ports 1 to 8 in order and stops at the first one found.
            return Enumerable.Range(1, Ports).Any(port => HasPort(device, port)) ? new SmiAccessParameter(device, PortBaseIndex) : null;
        }

        private static bool HasPort(IDevice device, int port)
        {
            // A port exists exactly when its subindex 1 (vendor id) parameter is described.
            return Port(device, port, 1) != null;
        }

        private static IParameter Port(IDevice device, int port, int subIndex)
        {
            return ParameterManager.GetIndexParameter(device, PortBaseIndex + port, subIndex);
        }

        private static int? ReadNumber(IDevice device, int port, int subIndex)
        {
            IParameter parameter = Port(device, port, subIndex);
            IParameterResult read = parameter == null ? null : ParameterManager.Read(parameter);
            // Convert.ToInt32 accepts whatever type the read value has, in the invariant culture.
            return read == null || read.HasError ? (int?)null : Convert.ToInt32(read.ParameterValue.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds a terminal's number and its backup method address, which is null when the port has
        /// none.
        /// </summary>
        private sealed class TerminalCapabilities : ITerminalCapabilities
        {
            public TerminalCapabilities(int terminalNumber, IndexId backupMethodAddress)
            {
                this.TerminalNumber = terminalNumber;
                this.BackupMethodAddress = backupMethodAddress;
            }

            public int TerminalNumber { get; }

            public IndexId BackupMethodAddress { get; }
        }
    }
}
