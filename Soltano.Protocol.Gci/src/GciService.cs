using Soltano.Logger.Contracts;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// GCI service class: generation and evaluation of GCI service messages.
    /// </summary>
    public partial class GciService
    {
        private readonly ISoltanoLog _log;
        private readonly LogCat _logMask;

        /// <summary>
        /// Services supported by the connected device.
        /// </summary>
        internal SupportedServices SuppSvc { get; set; }

        /// <summary>
        /// Creates the GCI service.
        /// </summary>
        /// <param name="log">logger</param>
        /// <param name="logMask">log category mask</param>
        public GciService(ISoltanoLog log, LogCat logMask)
        {
            // The category mask is stored once with the GCI category always added, so every log
            // call of this service carries it without repeating it.
            _log = log;
            _logMask = logMask | LogCat.Gci;
        }
    }
}
