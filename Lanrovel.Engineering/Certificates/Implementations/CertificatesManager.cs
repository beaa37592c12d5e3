using Lanrovel.Engineering.Certificates.Contracts;

namespace Lanrovel.Engineering.Certificates.Implementations
{
    /// <summary>The certificate store; nothing in the repository asks it for more than to exist.</summary>
    internal sealed class CertificatesManager : ICertificatesManager
    {
    }
}
