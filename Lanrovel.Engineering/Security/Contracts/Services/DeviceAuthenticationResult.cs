namespace Lanrovel.Engineering.Security.Contracts.Services
{
    /// <summary>The outcome of a login on a device.</summary>
    public enum DeviceAuthenticationResult
    {
        GeneralErrorOccurred,
        Success,
        CredentialsInvalid,
        Blocked,
    }
}
