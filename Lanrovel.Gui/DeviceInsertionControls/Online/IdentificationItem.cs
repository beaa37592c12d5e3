using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Model.Device;
using Lanrovel.Model.Device.Identification;

namespace Lanrovel.Gui.DeviceInsertionControls.Online
{
    /// <summary>What the identification found at one connection.</summary>
    public class IdentificationItem
    {
        internal IdentificationItem(IConnection connection, IDevice device, IdentificationResult identificationResult)
        {
            this.Connection = connection;
            this.Device = device;
            this.IdentificationResult = identificationResult;
        }

        public IConnection Connection { get; }

        /// <summary>The device created for the connection; null where its type has no description or its security forbids it.</summary>
        public IDevice Device { get; }

        /// <summary>Null where no device answered.</summary>
        public IdentificationResult IdentificationResult { get; }

        /// <summary>Whether the identification found no device at the connection.</summary>
        public bool Aborted => this.IdentificationResult == null;
    }
}
