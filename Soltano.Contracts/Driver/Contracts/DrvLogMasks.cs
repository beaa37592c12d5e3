using Soltano.Logger.Contracts;

namespace Soltano.Driver.Contracts
{
    /// <summary> Log categories of the service's driver wrappers. </summary>
    public static class DrvLogMasks
    {
        public const LogCat CAT_CONNECTION = LogCat.Connection;

        /// <summary> The categories a driver wrapper's lines carry. </summary>
        public class Log
        {
            public static Log Master { get; } = new Log();

            /// <summary> the categories of a line of the given category </summary>
            public LogCat Mask(LogCat category) => category;
        }
    }
}
