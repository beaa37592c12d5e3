/*
 * Returns this assembly's code base, less its first eight characters, and its version, joined by a
 * dash.
 */
using System.Reflection;

namespace Soltano.Driver.Contracts
{
    public static class SoltanoDriverContractsInfo
    {
        public static string Version()
        {
            var asm = Assembly.GetExecutingAssembly();
            return $"{asm.GetName().CodeBase.Remove(0, 8)} - {asm.GetName().Version}";
        }
    }
}
