namespace Soltano.Driver.EthernetNrt
{
    /// <summary> Keys of a device's settings in an extended scan result. </summary>
    public static class NRTCSTR
    {
        /// <summary> the key the ESDCP scan writes the IP address under (EsdcpConfigKeys.Get("IP")) </summary>
        public const string IP_ADDRESS = "IpAddress";
    }
}
