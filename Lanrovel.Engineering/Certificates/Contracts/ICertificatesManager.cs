namespace Lanrovel.Engineering.Certificates.Contracts
{
    /// <summary>The certificate store that the OPC UA communication adapter is handed.</summary>
    public interface ICertificatesManager
    {
    }
}
