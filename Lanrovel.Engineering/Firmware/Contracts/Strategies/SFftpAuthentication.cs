namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>An SFTP login, by password or by an SSH private key with its passphrase.</summary>
    public class SFftpAuthentication : IAuthenticationObject
    {
        public SftpAuthenticationType Type { get; set; }

        public string AuthenticationPassword { get; set; }

        public string PrivateKey { get; set; }

        public string Passphrase { get; set; }

        public string Password => this.AuthenticationPassword;

        public int Port { get; set; }
    }
}
