/*
 * Reports this assembly's location and its version, joined by " - ".
 */
using System.Reflection;

namespace Soltano.Protocol.TcpIp
{
    public static class SoltanoProtocolTcpIpInfo
    {
        public static string Version()
        {
            var asm = Assembly.GetExecutingAssembly();
            return $"{asm.GetName().CodeBase.Remove(0, 8)} - {asm.GetName().Version}";
        }
    }
}
