/*
 * Records, for one connection, the DeviceSecurity the identification arrived at;
 * IdentificationForm builds these from whether keeping the created device was permitted.
 */
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Model.Device.Identification
{
    /// <summary>What the identification found at a connection.</summary>
    public class IdentificationResult
    {
        public IdentificationResult(IConnection connection, DeviceSecurity deviceSecurity)
        {
            this.Connection = connection;
            this.DeviceSecurity = deviceSecurity;
        }

        public IConnection Connection { get; }

        public DeviceSecurity DeviceSecurity { get; }
    }
}
