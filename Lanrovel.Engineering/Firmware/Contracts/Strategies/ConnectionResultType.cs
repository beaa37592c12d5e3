namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>The values a transfer connection reports.</summary>
    public enum ConnectionResultType
    {
        IpAddress,
        User,
        SshPort,
        VersionString,
    }
}
