using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.IoLink.Contracts.Model
{
    /// <summary>Where a device offers the standardized master interface (SMI) of its IO-Link ports.</summary>
    public class SmiAccessParameter
    {
        public SmiAccessParameter(IDevice device, int portBaseIndex)
        {
            this.Device = device;
            this.PortBaseIndex = portBaseIndex;
        }

        public IDevice Device { get; }

        /// <summary>Port n's objects are at this index plus n.</summary>
        public int PortBaseIndex { get; }
    }
}
