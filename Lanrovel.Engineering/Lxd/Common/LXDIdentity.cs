/*
 * Groups a device's software identification with its device family name. Both are set once in the
 * constructor and exposed read-only, and neither is checked for null.
 */
namespace Lanrovel.Engineering.Lxd.Common
{
    public class LXDIdentity
    {
        public LXDIdentity(LXDLanrovelSoftwareIdentification lanrovelSoftwareIdentification, string deviceFamily)
        {
            this.LanrovelSoftwareIdentification = lanrovelSoftwareIdentification;
            this.DeviceFamily = deviceFamily;
        }

        public LXDLanrovelSoftwareIdentification LanrovelSoftwareIdentification { get; }

        /// <summary>The family of the device type, e.g. "8400" or "IPC".</summary>
        public string DeviceFamily { get; }
    }
}
