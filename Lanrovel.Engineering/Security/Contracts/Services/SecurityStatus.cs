namespace Lanrovel.Engineering.Security.Contracts.Services
{
    /// <summary>
    /// The security status a device reports in object 0x5905:10 (one byte). The change of the security
    /// mode writes the value it is given.
    /// </summary>
    public enum SecurityStatus : byte
    {
        Disabled = 2,

        /// <summary>The device's security is set by plcOpen safety; the tool does not change it.</summary>
        plcOpenSafety = 3,
    }
}
