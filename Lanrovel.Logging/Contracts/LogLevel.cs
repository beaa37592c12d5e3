namespace Lanrovel.Logging.Contracts
{
    /// <summary>
    /// Level of a log entry.
    /// </summary>
    public enum LogLevel
    {
        Meta,
        Info,
        Information = Info,
        Warning,
        Error
    }
}
