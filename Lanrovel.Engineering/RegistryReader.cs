using Microsoft.Win32;

namespace Lanrovel.Engineering
{
    /// <summary>Reads values of the registry (under Mono, its own registry files).</summary>
    public static class RegistryReader
    {
        /// <summary>
        /// The value of a key under HKEY_LOCAL_MACHINE, or null where the key or the value is
        /// missing; read from the 64-bit view when asked, else from the process's own view.
        /// </summary>
        public static object GetValueFromLocalMachine(string keyName, string valueName, bool use64BitView)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, use64BitView ? RegistryView.Registry64 : RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey(keyName))
            {
                return key?.GetValue(valueName);
            }
        }
    }
}
