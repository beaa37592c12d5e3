using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Services;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>Registers the parameter manager (by parameter id, by code and by index) and the direct code access.</summary>
    public class ParameterModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IParameterManager, ParameterManager>()
                .Add<ICodeParameterManager, ParameterManager>()
                .Add<IIndexParameterManager, ParameterManager>()
                .Add<IParameterCommunication, ParameterCommunication>();
        }

        public void Initialize()
        {
        }
    }
}
