using System;

namespace Lanrovel.Logging.Contracts
{
    /// <summary>
    /// A log entry under construction; nothing is logged until <see cref="Write"/>.
    /// </summary>
    public interface ILogExpression
    {
        ILogExpression Level(LogLevel level);

        /// <summary>
        /// Adds a text part, formatted with <paramref name="args"/> when any are given.
        /// </summary>
        ILogExpression Text(string format, params object[] args);

        /// <summary>
        /// Adds a text part that is only computed when the entry is written.
        /// </summary>
        ILogExpression Text(Func<string> text);

        ILogExpression Error(Exception exception);

        /// <summary>
        /// Starts timing: the entry then gives the time from here to <see cref="Write"/>.
        /// </summary>
        ILogExpression StartSpan();

        void Write();
    }
}
