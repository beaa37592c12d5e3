/*
 * Returns the assembly code base minus its first eight characters, followed by the assembly
 * version.
 */
namespace Soltano.Protocol.Ip
{
  using System;
  using System.Reflection;

  public static class SoltanoProtocolIpInfo
    {
        public static string Version()
        {
            var asm = Assembly.GetExecutingAssembly();
            return $"{asm.GetName().CodeBase.Remove(0, 8)} - {asm.GetName().Version}";
        }
    }
}
