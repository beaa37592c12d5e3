/*
 * Registers ParameterFileManager as the service behind IParameterFileManager; Initialize has
 * nothing to do for it.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.ParameterFileManager.Contracts.Services;

namespace Lanrovel.Implementations.ParameterFileManager
{
    /// <summary>Registers the parameter file manager.</summary>
    public class ParameterFileManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IParameterFileManager, ParameterFileManager>();
        }

        public void Initialize()
        {
        }
    }
}
