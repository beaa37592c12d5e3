namespace Lanrovel.Logging.Contracts
{
    /// <summary>
    /// A logger: each entry is built with a fluent <see cref="ILogExpression"/> and written by its Write().
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Starts a log entry named after its source, at level Info.
        /// </summary>
        ILogExpression Create(string name = null);
    }
}
