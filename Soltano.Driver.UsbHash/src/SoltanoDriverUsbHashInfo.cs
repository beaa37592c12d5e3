/*
 * Reports the executing assembly's code base, minus its first eight characters, followed by its
 * version.
 */
using System.Reflection;

namespace Soltano.Driver.UsbHash
{
    public class SoltanoDriverUsbHashInfo
    {
        public static string Version()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().CodeBase.Remove(0, 8) + " - " + assembly.GetName().Version;
        }
    }
}
