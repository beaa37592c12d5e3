/*
 * Maps the encoded type of a device or slot module to its parsed DeviceDescription and hands out
 * the LXD and LDP views built from it. Every lookup goes through Find. Find picks the XML file in
 * the descriptions folder whose name is the longest prefix of the type, and caches the result
 * under that type, null results included. Objects other than ProjectDevice or SlotModule, and
 * descriptions of another class, get null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Ldp;
using Lanrovel.Engineering.Lxd.Common;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// Finds the description of a type in the folder DeviceDescriptions beside the program: the file
    /// named after the encoded type, else the one whose name is the longest start of it
    /// ("E84AVSC.xml" describes "E84AVSCE"). Each file is read once.
    /// </summary>
    internal sealed class DescriptionManager : IDescriptionManager, ILxdDescriptionManager
    {
        private readonly Dictionary<string, DeviceDescription> descriptions = new Dictionary<string, DeviceDescription>();

        /// <summary>
        /// Resolved against the application's base folder on every read, not against the working
        /// directory.
        /// </summary>
        public static string DescriptionsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceDescriptions");

        public IDeviceDescription GetDescription(IDevice device)
        {
            return this.Find((device as ProjectDevice)?.EncodedType);
        }

        public IDeviceModuleDescription GetDescription(IDeviceModule deviceModule)
        {
            return this.Find((deviceModule as SlotModule)?.EncodedType);
        }

        public LXDDevice GetLxd(IDevice device)
        {
            return this.Find((device as ProjectDevice)?.EncodedType)?.Lxd;
        }

        public LXD GetLxd(IDeviceDescription deviceDescription)
        {
            // Each call wraps the description's LXD data in a new LXD object.
            return deviceDescription is DeviceDescription description ? new LXD(description.Lxd) : null;
        }

        public LXDDeviceModuleBase GetLxd(IDeviceModule deviceModule)
        {
            return this.Find((deviceModule as SlotModule)?.EncodedType)?.Lxd;
        }

        public LDP GetLdp(IDescription description)
        {
            // The LDP is built from the path of the description's file, not from the parsed data.
            return description is DeviceDescription found ? new LDP(found.FilePath) : null;
        }

        /// <summary>The description of the encoded type; null when there is none.</summary>
        internal DeviceDescription Find(string encodedType)
        {
            // Null and empty types are turned away before the lock, so they never enter the cache.
            if (string.IsNullOrEmpty(encodedType))
            {
                return null;
            }

            // The lock covers the lookup, the folder scan and the load. Two threads asking for one
            // new type therefore load it once, while other callers wait.
            lock (this.descriptions)
            {
                if (!this.descriptions.TryGetValue(encodedType, out DeviceDescription description))
                {
                    // Ordinal prefix match on names without ".xml": for "E84AVSCE", both "E84.xml"
                    // and "E84AVSC.xml" match, and the longer name, E84AVSC, wins. A missing
                    // folder or no match gives null.
                    string file = Directory.Exists(DescriptionsFolder)
                        ? Directory.GetFiles(DescriptionsFolder, "*.xml")
                            .Where(path => encodedType.StartsWith(Path.GetFileNameWithoutExtension(path), StringComparison.Ordinal))
                            .OrderByDescending(path => Path.GetFileNameWithoutExtension(path).Length)
                            .FirstOrDefault()
                        : null;
                    description = file == null ? null : DeviceDescription.Load(file);
                    // A null result is stored too, so a type with no file is not searched for
                    // again while this manager lives, and files added later are not seen for it.
                    this.descriptions[encodedType] = description;
                }

                return description;
            }
        }
    }
}
