/*
 * Registers LforceProjectFilesDownload as the ILforceProjectFilesDownload service, so callers
 * resolve the download through the container; Initialize does nothing.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Services;

namespace Lanrovel.Implementations.LforceFilesTransfer
{
    /// <summary>Registers the download of project files.</summary>
    public class LforceFilesTransferModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ILforceProjectFilesDownload, LforceProjectFilesDownload>();
        }

        public void Initialize()
        {
        }
    }
}
