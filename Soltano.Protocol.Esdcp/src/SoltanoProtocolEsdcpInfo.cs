using System.Reflection;

namespace Soltano.Protocol.Esdcp
{
    public static class SoltanoProtocolEsdcpInfo
    {
        public static string Version()
        {
            var asm = Assembly.GetExecutingAssembly();
            return $"{asm.GetName().CodeBase.Remove(0, 8)} - {asm.GetName().Version}";
        }
    }
}
