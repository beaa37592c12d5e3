using Lanrovel.Engineering.Certificates.Contracts;

namespace Lanrovel.Engineering.Certificates.Gui.ViewModels
{
    /// <summary>The certificate the trust dialog shows and what the user chose for it.</summary>
    public class CertificateTrustWindowViewModel
    {
        public CertificateTrustWindowViewModel(CertificateInfo certificate)
        {
            this.Certificate = certificate;
        }

        public CertificateInfo Certificate { get; }

        public TrustSelection TrustSelection { get; set; }
    }
}
