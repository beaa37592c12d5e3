namespace Soltano.Logger.Contracts
{
    /// <summary>
    /// A log. Each R* property gives the writer of its level, or null while that level is off, so
    /// callers write <c>log.RStd?.Std(...)</c>. The direct methods write whatever level is on;
    /// callers guard them with the *Released flags.
    /// </summary>
    public interface ISoltanoLog : ISoltanoLogWriter
    {
        ISoltanoLogWriter RNeop { get; }
        ISoltanoLogWriter ROn { get; }
        ISoltanoLogWriter RStd { get; }
        ISoltanoLogWriter RDbg { get; }
        ISoltanoLogWriter RSync { get; }
        /// <summary> the writer of the values a call reads or writes: the debug level </summary>
        ISoltanoLogWriter RData { get; }
        bool NeopReleased { get; }
        bool OnReleased { get; }
        bool StdReleased { get; }
        bool DbgReleased { get; }

        void Shutdown();
    }
}
