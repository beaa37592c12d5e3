/*
 * Copies what a user sees of a certificate before deciding to trust it. The values are taken once,
 * in the constructor.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lanrovel.Engineering.Certificates.Contracts
{
    /// <summary>What a user is shown of a certificate before trusting it.</summary>
    public class CertificateInfo
    {
        /// <summary>
        /// A null certificate throws here. The validity dates are the certificate's NotBefore and
        /// NotAfter, which X509Certificate2 gives in local time.
        /// </summary>
        public CertificateInfo(X509Certificate2 certificate)
        {
            this.Subject = certificate.Subject;
            this.Issuer = certificate.Issuer;
            this.ValidFrom = certificate.NotBefore;
            this.ValidTo = certificate.NotAfter;
            this.Thumbprint = certificate.Thumbprint;
        }

        public string Subject { get; }

        public string Issuer { get; }

        public DateTime ValidFrom { get; }

        public DateTime ValidTo { get; }

        public string Thumbprint { get; }
    }
}
