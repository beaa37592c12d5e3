/*
 * Plugs the data-transfer manager into the engineering services by mapping IDataTransferManager to
 * TransferManager; Initialize has no work to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;

namespace Lanrovel.Implementations.DataTransferManager
{
    /// <summary>Registers the data-transfer manager.</summary>
    public class DataTransferModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IDataTransferManager, TransferManager>();
        }

        public void Initialize()
        {
        }
    }
}
