namespace Lanrovel.SOLTANO.Reference
{
    /// <summary> Error codes of the service, as the worker also writes them as literals. </summary>
    public enum ErrorCode : uint
    {
        /// <summary> connection in use </summary>
        SoltanoConnStNotIdle = 0xDDE00001,
        SoltanoClntHandNvalid = 0xDDE10001,
        /// <summary> the channel (driver) handle is invalid </summary>
        SoltanoDrvrHandNvalid = 0xDDE10005,
        /// <summary> a list argument is null or empty </summary>
        SoltanoArgNull = 0xDDE10007,
    }
}
