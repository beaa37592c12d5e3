using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>The module of the project manager; the Firmware Loader uses none of its services.</summary>
    public class ProjectManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
