namespace Lanrovel.Engineering.Certificates.Implementations
{
    /// <summary>The module of the certificates; the Firmware Loader uses none of its services.</summary>
    public class CertificatesModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
