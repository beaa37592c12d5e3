using System;
using System.IO;
using Lanrovel.Engineering.Certificates.Contracts;

namespace Lanrovel.Engineering.Certificates.Implementations
{
    /// <summary>The certificate stores: the folders Trusted and Rejected of Lanrovel/Certificates in the user's application data.</summary>
    internal sealed class CertificatesManager : ICertificatesManager
    {
        public string TrustedCertificatesPath => Path.Combine(Folder, "Trusted");

        public string RejectedCertificatesPath => Path.Combine(Folder, "Rejected");

        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanrovel", "Certificates");
    }
}
