using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Strategies
{
    /// <summary>A strategy that works on one device, set when the strategy manager hands it out.</summary>
    public interface IDeviceStrategy
    {
        IDevice Device { get; set; }
    }
}
