using Lanrovel.Engineering;

namespace Lanrovel.Implementations.GciManager
{
    /// <summary>The module of the GCI manager; the Application Loader asks for no service of it.</summary>
    public class GciModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
