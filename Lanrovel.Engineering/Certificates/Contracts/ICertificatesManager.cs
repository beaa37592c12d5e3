namespace Lanrovel.Engineering.Certificates.Contracts
{
    /// <summary>Keeps the certificates of the servers the user trusts and of those refused, each kind in a folder.</summary>
    public interface ICertificatesManager
    {
        /// <summary>The folder of the trusted servers' certificates.</summary>
        string TrustedCertificatesPath { get; }

        /// <summary>The folder of the refused servers' certificates.</summary>
        string RejectedCertificatesPath { get; }
    }
}
