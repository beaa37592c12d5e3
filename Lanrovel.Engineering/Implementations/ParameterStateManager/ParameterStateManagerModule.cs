/*
 * Registers ParameterStateManager as the service behind IParameterStateManager; Initialize has no
 * work to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.ParameterStateManager.Contracts.Services;

namespace Lanrovel.Implementations.ParameterStateManager
{
    /// <summary>Registers the parameter state manager.</summary>
    public class ParameterStateManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IParameterStateManager, ParameterStateManager>();
        }

        public void Initialize()
        {
        }
    }
}
