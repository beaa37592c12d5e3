using System;
using Lanrovel.Logging.Contracts;

namespace Lanrovel.Logging
{
    /// <summary>
    /// Starts log entries at a level, named after their source object.
    /// </summary>
    public static class LogExtensions
    {
        public static ILogExpression Info(this ILog log, object source) => log.Create(source?.ToString()).Level(LogLevel.Info);

        public static ILogExpression Warning(this ILog log, object source) => log.Create(source?.ToString()).Level(LogLevel.Warning);

        /// <summary>
        /// An exception as source becomes the entry's error.
        /// </summary>
        public static ILogExpression Error(this ILog log, object source) => source is Exception e
            ? log.Create(e.GetType().Name).Level(LogLevel.Error).Error(e)
            : log.Create(source?.ToString()).Level(LogLevel.Error);
    }
}
