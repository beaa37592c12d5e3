namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>The SFTP login: by password or by SSH key.</summary>
    public enum SftpAuthenticationType
    {
        Password,
        SshKey,
    }
}
