namespace Lanrovel.Engineering.Certificates.Contracts
{
    /// <summary>Keeps the certificates of servers the user trusts.</summary>
    public interface ICertificatesManager
    {
    }
}
