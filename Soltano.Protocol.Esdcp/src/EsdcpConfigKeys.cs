using System.Collections.Generic;

namespace Soltano.Protocol.Esdcp
{
    /// <summary>
    /// The keys of a device's ESDCP settings in extended scan results and in the configuration
    /// handed to ConfigureDevice, by their short names MAC, IP, Mask, GTW and Name.
    /// </summary>
    public static class EsdcpConfigKeys
    {
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            { "MAC", "MacAddress" },
            { "IP", "IpAddress" },
            { "Mask", "SubnetMask" },
            { "GTW", "DefaultGateway" },
            { "Name", "Name" },
        };

        public static string Get(string name) => Keys[name];
    }
}
