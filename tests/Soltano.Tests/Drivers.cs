using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Soltano.Driver.Contracts;

namespace Soltano.Tests
{
    /// <summary> The driver plug-ins as the service worker loads them, and their configuration files. </summary>
    internal static class Drivers
    {
        /// <summary> the first public concrete IDriver of the assembly, created and given the test log </summary>
        internal static IDriver Load(string assemblyName)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName + ".dll");
            var type = Assembly.LoadFile(file).GetTypes().First(t => t.IsClass && t.IsPublic && !t.IsAbstract && typeof(IDriver).IsAssignableFrom(t));
            var driver = (IDriver)Activator.CreateInstance(type);
            driver.InitLog(TestLog.Log, TestLog.Log);
            return driver;
        }

        /// <summary> writes %ProgramData%/LCommunication/Communication/Soltano/xmlName with the items (name="value" ...) </summary>
        internal static void Configure(string xmlName, string items)
        {
            var folder = Path.Combine(TestLog.ProgramData, "LCommunication", "Communication", "Soltano");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, xmlName), $"<Soltano><Config {items} /></Soltano>");
        }

        /// <summary> the parameter file of the GCI device stand-in </summary>
        internal static string DeviceFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.txt");
    }
}
