/*
 * Builds the slots of each device, and the modules fitted in them, from the device's description.
 * It also maps between devices, slots, modules and descriptions. CreateSlots makes the list on
 * first request and keeps it in a ConditionalWeakTable, so the list lasts as long as the device
 * object and is not rebuilt; the other methods read through GetSlots. Module names come from
 * DescriptionManager.Find, so the injected IDescriptionManager must be that class.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// The slots of each device and the modules in them, made once per device from its
    /// description; a module is named after its own description.
    /// </summary>
    internal sealed class DeviceModuleManager : IDeviceModuleManager
    {
        /// <summary>
        /// Keys are held weakly: a device that nothing else references can be collected together
        /// with its slots.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, ReadOnlyCollection<ISlot>> slots = new System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, ReadOnlyCollection<ISlot>>();

        [Dependency]
        public IDescriptionManager DescriptionManager { get; set; }

        public ReadOnlyCollection<ISlot> GetSlots(IDevice device)
        {
            // GetValue keeps one list per device; if two first calls race, CreateSlots may run
            // twice, but only one result is stored.
            return this.slots.GetValue(device, this.CreateSlots);
        }

        public IDeviceModule GetDeviceModule(ISlot slot)
        {
            return (slot as Slot)?.Module;
        }

        public IEnumerable<IDeviceModule> GetDeviceModules(IDevice device)
        {
            // Empty slots are left out, so the result can be shorter than the slot list.
            return this.GetSlots(device).Select(this.GetDeviceModule).Where(module => module != null).ToList();
        }

        public ISlot GetSlot(IDeviceModule deviceModule)
        {
            return (deviceModule as SlotModule)?.Slot;
        }

        /// <summary>The description of the device and those of the modules in its slots (where found).</summary>
        internal IEnumerable<DeviceDescription> GetDescriptions(IDevice device)
        {
            // The device's description comes first. OfType drops nulls and other description
            // classes, so a device without a file yields only its modules' descriptions.
            return new IDescription[] { this.DescriptionManager.GetDescription(device) }
                .Concat(this.GetDeviceModules(device).Select(module => this.DescriptionManager.GetDescription(module)))
                .OfType<DeviceDescription>();
        }

        private ReadOnlyCollection<ISlot> CreateSlots(IDevice device)
        {
            var description = this.DescriptionManager.GetDescription(device) as DeviceDescription;
            var created = new List<ISlot>();
            // A device with no description, or one of another class, gets an empty slot list.
            foreach ((string name, string type, string module) in description?.Slots ?? Enumerable.Empty<(string, string, string)>())
            {
                var slot = new Slot(device, name, type);
                if (module != null)
                {
                    // The module is named after its own description's Name, or after its encoded
                    // type when no description file matches.
                    slot.Module = new SlotModule(slot, module, ((DescriptionManager)this.DescriptionManager).Find(module)?.Name ?? module);
                }

                created.Add(slot);
            }

            return new ReadOnlyCollection<ISlot>(created);
        }
    }
}
