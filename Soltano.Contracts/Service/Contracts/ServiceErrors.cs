namespace Soltano.Service.Contracts
{
    /// <summary> Error codes of the service's handle checks. </summary>
    public enum ServiceErrors : uint
    {
        ConnectionInvalid = 0xDDE10004,
        /// <summary> the handle belongs to another client </summary>
        ClientInvalid = 0xDDE1000B,
    }
}
