// Stand-in for the security side of the OPC UA stack (namespace Opc.Ua): security modes and policies,
// user identities, the application's configuration with its certificate stores (folders holding one
// <thumbprint>.der file per certificate) and the validator that asks the application whether to trust a
// server certificate that the trusted store does not hold.
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Opc.Ua
{
    public enum MessageSecurityMode
    {
        None = 1,
        SignAndEncrypt = 3,
    }

    public static class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";

        /// <summary>The short name of a policy uri, e.g. "None".</summary>
        public static string GetDisplayName(string policyUri) => policyUri.Substring(policyUri.LastIndexOf('#') + 1);
    }

    public enum UserTokenType
    {
        Anonymous,
        UserName,
    }

    public class UserIdentityToken
    {
    }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }

        public string DecryptedPassword { get; set; }
    }

    /// <summary>Anonymous, or a user name with its password.</summary>
    public class UserIdentity
    {
        private readonly UserIdentityToken token;

        public UserIdentity()
        {
            token = new UserIdentityToken();
            TokenType = UserTokenType.Anonymous;
        }

        public UserIdentity(string username, string password)
        {
            token = new UserNameIdentityToken { UserName = username, DecryptedPassword = password };
            TokenType = UserTokenType.UserName;
        }

        public UserTokenType TokenType { get; }

        public UserIdentityToken GetIdentityToken() => token;
    }

    public class ApplicationConfiguration
    {
        public string ApplicationUri { get; set; }

        public SecurityConfiguration SecurityConfiguration { get; set; } = new SecurityConfiguration();

        public CertificateValidator CertificateValidator { get; } = new CertificateValidator();
    }

    public class SecurityConfiguration
    {
        public CertificateStoreIdentifier TrustedIssuerCertificates { get; set; }

        public CertificateStoreIdentifier RejectedCertificateStore { get; set; }
    }

    /// <summary>Names a certificate store by its folder.</summary>
    public class CertificateStoreIdentifier
    {
        public string StorePath { get; set; }

        public ICertificateStore OpenStore() => new DirectoryCertificateStore(StorePath);
    }

    public interface ICertificateStore
    {
        Task<X509Certificate2Collection> FindByThumbprint(string thumbprint);

        Task Add(X509Certificate2 certificate);
    }

    internal class DirectoryCertificateStore : ICertificateStore
    {
        private readonly string directory;

        public DirectoryCertificateStore(string directory)
        {
            this.directory = directory;
        }

        public Task<X509Certificate2Collection> FindByThumbprint(string thumbprint)
        {
            var found = new X509Certificate2Collection();
            var file = Path.Combine(directory, thumbprint + ".der");
            if (File.Exists(file))
            {
                found.Add(new X509Certificate2(File.ReadAllBytes(file)));
            }
            return Task.FromResult(found);
        }

        public Task Add(X509Certificate2 certificate)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, certificate.Thumbprint + ".der"), certificate.RawData);
            return Task.FromResult(0);
        }
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public class CertificateValidationEventArgs
    {
        internal CertificateValidationEventArgs(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; }

        public bool Accept { get; set; }
    }

    public class CertificateValidator
    {
        /// <summary>Raised for a certificate that the trusted store does not hold.</summary>
        public event CertificateValidationEventHandler CertificateValidation;

        /// <summary>Throws BadCertificateUntrusted unless the certificate is trusted or accepted.</summary>
        internal void Validate(X509Certificate2 certificate, SecurityConfiguration security)
        {
            var trusted = security?.TrustedIssuerCertificates?.OpenStore().FindByThumbprint(certificate.Thumbprint).Result;
            if (trusted != null && trusted.Count > 0)
            {
                return;
            }
            var args = new CertificateValidationEventArgs(certificate);
            CertificateValidation?.Invoke(this, args);
            if (!args.Accept)
            {
                throw new ServiceResultException(StatusCodes.BadCertificateUntrusted);
            }
        }
    }
}
