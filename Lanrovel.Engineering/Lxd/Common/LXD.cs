/*
 * Wraps the single LXDDevice that a device description document describes, set at construction.
 */
namespace Lanrovel.Engineering.Lxd.Common
{
    /// <summary>A device description document.</summary>
    public class LXD
    {
        public LXD(LXDDevice device)
        {
            this.Device = device;
        }

        public LXDDevice Device { get; }
    }
}
