/*
 * Returns the assembly's code base minus its first eight characters, then " - " and the assembly
 * version.
 */
using System.Reflection;

namespace Soltano.Driver.EthernetNrt
{
    public static class SoltanoDriverEthernetInfo
    {
        public static string Version()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            return executingAssembly.GetName().CodeBase.Remove(0, 8) + " - " + executingAssembly.GetName().Version;
        }
    }
}
