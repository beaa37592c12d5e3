namespace Lanrovel.Engineering.IoLink.Contracts.Model
{
    /// <summary>The identity of the IO-Link device connected to a port; null values where it cannot be read.</summary>
    public class TerminalIdentifierValues
    {
        public TerminalIdentifierValues(int? currentVendorId, int? currentDeviceId)
        {
            this.CurrentVendorId = currentVendorId;
            this.CurrentDeviceId = currentDeviceId;
        }

        public int? CurrentVendorId { get; }

        public int? CurrentDeviceId { get; }
    }
}
