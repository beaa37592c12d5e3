using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lanrovel.Adapters.Communication.GDD.Contracts;
using Lanrovel.Implementations.Communication;

namespace Lanrovel.Adapters.Communication.GDD
{
    /// <summary>
    /// The communication adapter of the direct-interface drivers: it loads the drivers of a folder
    /// and holds those registered with it. The repository holds no such driver and no channel of
    /// one, so the adapter finds no channel.
    /// </summary>
    public class CommunicationAdapterGdd : AdapterWithoutChannels
    {
        private readonly List<IDriver> drivers = new List<IDriver>();

        public CommunicationAdapterGdd()
            : base("GDD")
        {
        }

        public IReadOnlyList<IDriver> Drivers => this.drivers;

        /// <summary>Creates every public driver class of the assemblies (*.dll) in the folder.</summary>
        public IEnumerable<IDriver> LoadDrivers(string directory)
        {
            return Directory.GetFiles(directory, "*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
                .Where(type => typeof(IDriver).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                .Select(type => (IDriver)Activator.CreateInstance(type))
                .ToList();
        }

        public void Register(IEnumerable<IDriver> driverList)
        {
            this.drivers.AddRange(driverList);
        }
    }
}
