/*
 * Plugs the curve download into the engineering services: AddServices maps ICurveLC7FileDownload
 * to CurveLC7FileDownload, and Initialize has nothing to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Services;

namespace Lanrovel.Implementations.CurveLC7FileTransfer
{
    /// <summary>Registers the download of curve files (.lc7).</summary>
    public class CurveLC7FileTransferModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ICurveLC7FileDownload, CurveLC7FileDownload>();
        }

        public void Initialize()
        {
        }
    }
}
