/*
 * Makes CertificatesManager the implementation of ICertificatesManager in the engineering service
 * container.
 */
using Lanrovel.Engineering.Certificates.Contracts;

namespace Lanrovel.Engineering.Certificates.Implementations
{
    /// <summary>Registers the certificate store.</summary>
    public class CertificatesModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ICertificatesManager, CertificatesManager>();
        }

        /// <summary>
        /// Nothing needs to be set up once services are added.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
