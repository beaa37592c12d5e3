/*
 * Plugs the dialogs service into the engineering services by mapping IDialogsService to
 * FileDialogs; Initialize has no work to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.DialogsService.Contracts.Services;

namespace Lanrovel.Implementations.DialogsService
{
    /// <summary>Registers the dialogs service.</summary>
    public class DialogsServiceModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IDialogsService, FileDialogs>();
        }

        public void Initialize()
        {
        }
    }
}
