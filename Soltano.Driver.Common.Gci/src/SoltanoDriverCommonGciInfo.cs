/*
 * Gives the executing assembly's path and version as one string.
 */
using System.Reflection;

namespace Soltano.Driver.Common.Gci
{
    public static class SoltanoDriverCommonGciInfo
    {
        public static string Version()
        {
            var asm = Assembly.GetExecutingAssembly();
            return $"{asm.GetName().CodeBase.Remove(0, 8)} - {asm.GetName().Version}";
        }
    }
}
