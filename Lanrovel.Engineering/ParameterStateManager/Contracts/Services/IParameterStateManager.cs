using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.ParameterStateManager.Contracts.Services
{
    /// <summary>Whether the parameters of devices are saved on the device.</summary>
    public interface IParameterStateManager
    {
        /// <summary>True when saved, false when changed since, null when not known.</summary>
        bool? GetParametersSavedState(IDevice device);
    }
}
