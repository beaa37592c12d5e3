namespace Lanrovel.OpcUaClient.Contracts
{
  using System.Security.Cryptography.X509Certificates;

  /// <summary>
  /// Asks whether the server's certificate is trusted; the handler sets IsTrusted.
  /// </summary>
  public class CertificateValidatingArgs
  {
    public CertificateValidatingArgs(X509Certificate2 certificate)
    {
      this.Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; }

    public bool IsTrusted { get; set; }
  }
}
