/*
 * Returns the executing assembly's CodeBase minus its first eight characters, followed by the
 * assembly version.
 */
using System.Reflection;

namespace Soltano.Driver.Common
{
    public static class SoltanoDriverCommonInfo
    {
        public static string Version()
        {
            var asm = Assembly.GetExecutingAssembly();
            return $"{asm.GetName().CodeBase.Remove(0, 8)} - {asm.GetName().Version}";
        }
    }
}
