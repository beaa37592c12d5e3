namespace Lanrovel.Engineering.Security.Contracts.Services
{
    /// <summary>Whether a device asks for a login before it is used.</summary>
    public enum CheckIfDeviceAuthenticationIsRequiredResult
    {
        NotRequired,
        NotProvidedViaCommunication,
        RequiresUpgrade,
        CommunicationFailure,
        Required,
    }
}
