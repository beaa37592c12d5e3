using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>The module of the parameters; the Firmware Loader uses none of its services.</summary>
    public class ParameterModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
