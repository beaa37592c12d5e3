using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.IoLink.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.IoLink.Contracts.Services
{
    /// <summary>The IO-Link master function of devices with IO-Link ports.</summary>
    public interface IIoLinkFunctionStrategy : IFunctionStrategy
    {
        IIoLinkDeviceCapabilities GetDeviceCapabilities(IDevice device);
    }
}
