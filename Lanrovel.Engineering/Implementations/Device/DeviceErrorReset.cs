using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// Resets a drive's fault as CiA 402 does: a rising edge of the fault-reset bit (7) of the controlword 0x6040. A
    /// device has one axis here, so the axis is not looked at.
    /// </summary>
    internal sealed class DeviceErrorReset : IResetError
    {
        private static readonly IndexId Controlword = new IndexId(0x6040, 0);

        [Dependency]
        public IParameterManager ParameterManager { get; set; }

        public bool ResetError(IDevice device, int axis)
        {
            IParameter controlword = this.ParameterManager.GetParameter(device, Controlword);
            return controlword != null
                && !this.ParameterManager.Write(this.ParameterManager.CreateParameterValue(controlword, 0x0000)).HasError
                && !this.ParameterManager.Write(this.ParameterManager.CreateParameterValue(controlword, 0x0080)).HasError;
        }
    }
}
