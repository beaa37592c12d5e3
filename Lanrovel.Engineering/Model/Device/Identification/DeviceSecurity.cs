namespace Lanrovel.Model.Device.Identification
{
    /// <summary>What the security of an identified device allows.</summary>
    public class DeviceSecurity
    {
        public DeviceSecurity(bool deviceCreationPermitted)
        {
            this.DeviceCreationPermitted = deviceCreationPermitted;
        }

        /// <summary>Whether the device may join the project: it needs no login, or the login succeeded.</summary>
        public bool DeviceCreationPermitted { get; }
    }
}
