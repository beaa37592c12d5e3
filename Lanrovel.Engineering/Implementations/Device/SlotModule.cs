using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Device
{
    /// <summary>A module in a slot of a device; its type's description is found by its encoded type.</summary>
    internal sealed class SlotModule : IDeviceModule
    {
        public SlotModule(Slot slot, string encodedType, string displayName)
        {
            this.Slot = slot;
            this.EncodedType = encodedType;
            this.DisplayName = displayName;
        }

        public Slot Slot { get; }

        public string EncodedType { get; }

        public string DisplayName { get; }
    }
}
