using System.Reflection;

namespace Soltano.Protocol.UdpIp
{
    /// <summary>
    /// provides information
    /// </summary>
    public static class SoltanoProtocolUdpIpInfo
    {
        /// <summary>
        /// provides complete version string
        /// </summary>
        /// <returns>complete version string of assembly</returns>
        public static string Version()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // CodeBase starts with a file URI prefix; removing its first 8 characters leaves the
            // local path, followed by the assembly version.
            return assembly.GetName()
                           .CodeBase.Remove(0, 8) + " - " + assembly.GetName()
                                                                    .Version;
        }
    } // class SoltanoProtocolUdpIpInfo
} // namespace Soltano.Protocol.UdpIp
