namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Model
{
    /// <summary>The state of a logbook read, as a logbook strategy reports it to its observer.</summary>
    public enum LogbookReaderState
    {
        Connecting,
        Started,
        Reading,
        Aborted,
        Error,
        Failed,
        Completed,
    }
}
