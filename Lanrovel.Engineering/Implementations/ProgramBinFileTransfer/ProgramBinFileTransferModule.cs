/*
 * Registers ProgramBinFileDownload as the service for IProgramBinFileDownload; Initialize has
 * nothing to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Services;

namespace Lanrovel.Implementations.ProgramBinFileTransfer
{
    /// <summary>Registers the download of programs and curve data.</summary>
    public class ProgramBinFileTransferModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IProgramBinFileDownload, ProgramBinFileDownload>();
        }

        public void Initialize()
        {
        }
    }
}
