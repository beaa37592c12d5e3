using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Device
{
    /// <summary>A slot of a device and the module in it, as the device's description gives them.</summary>
    internal sealed class Slot : ISlot
    {
        public Slot(IDevice device, string displayName, string type)
        {
            this.Device = device;
            this.DisplayName = displayName;
            this.Type = type;
        }

        public IDevice Device { get; }

        public string DisplayName { get; }

        public string Type { get; }

        /// <summary>The module in the slot; null when it is empty.</summary>
        public SlotModule Module { get; set; }
    }
}
