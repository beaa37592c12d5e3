using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ConnectionManager
{
    /// <summary>The module of the connection manager; the Firmware Loader uses none of its services.</summary>
    public class ConnectionManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
