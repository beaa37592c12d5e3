namespace Soltano.Driver.Common
{
    /// <summary>
    /// supplementary device ID
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// 0: unknown, 
        /// 1000: Lanrovel device class (common to all devices)
        /// 1001: drive controller (common to all drive controllers)
        /// 1002: IO device
        /// 1003: encoder
        /// </summary>
        public uint DeviceType = 0;

        /// <summary>
        /// device version (major + minor converted to hex)
        /// </summary>
        public uint Version = 0;

        /// <summary>
        /// DeviceType 0 means unknown, and Version 0 means no version is known.
        /// </summary>
        public DeviceInfo()
        {
            DeviceType = 0;
            Version = 0;
        }

        public DeviceInfo(uint deviceClass)
        {
            DeviceType = deviceClass;
            Version = 0;
        }

        public DeviceInfo(uint deviceClass, uint version)
        {
            DeviceType = deviceClass;
            Version = version;
        }
    }

}
