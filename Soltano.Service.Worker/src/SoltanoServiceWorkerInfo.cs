/*
 * Builds a version string from the executing assembly's code base, minus its first eight
 * characters, and its version number.
 */
using System.Reflection;

namespace Soltano.Service.Worker {
    public static class SoltanoServiceWorkerInfo {
        public static string Version() {
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().CodeBase.Remove(0, 8) + " - " + assembly.GetName().Version;
        }
    }
}
