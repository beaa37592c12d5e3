using System;
using System.Security.Cryptography.X509Certificates;

namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>A peer's certificate to be judged by a handler, which sets whether it is trusted.</summary>
    public class CertificateArgs : EventArgs
    {
        public CertificateArgs(X509Certificate2 certificate)
        {
            this.Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; }

        public bool IsTrusted { get; set; }
    }
}
