/*
 * Registers the one ParameterSetDownload class as the service for plain downloads, complete
 * downloads and saving, with the registrations chained; Initialize does nothing.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services;

namespace Lanrovel.Implementations.ParameterSetTransfer
{
    /// <summary>Registers the download and saving of parameter sets.</summary>
    public class ParameterSetTransferModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IParameterSetDownload, ParameterSetDownload>()
                .Add<ICompleteParameterSetDownload, ParameterSetDownload>()
                .Add<ISaveParameterSet, ParameterSetDownload>();
        }

        public void Initialize()
        {
        }
    }
}
