using Lanrovel.Engineering.ParameterStateManager.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ParameterStateManager
{
    /// <summary>
    /// The saved state of the devices' parameters. No part of this repository saves parameters on a
    /// device or tells whether they are, so the state is never known.
    /// </summary>
    internal sealed class ParameterStateManager : IParameterStateManager
    {
        public bool? GetParametersSavedState(IDevice device)
        {
            return null;
        }
    }
}
