namespace Soltano.ErrorCodes
{
    /// <summary>
    /// Result codes of the parameter services. Codes whose two top bits are 01 are warnings, not
    /// errors (see SoltanoErr.IsError).
    /// </summary>
    public static class LSD
    {
        public const uint Good = 0;
        public const uint Warning = 0x5DE11200;
        public const uint Timeout = LanrovelErrorCodes.ErrReadTimeout;
        public const uint WriteGtVTSgSz = 0xDDE11201;
        public const uint WriteNoMatchValue = 0xDDE11202;
        public const uint WriteNotSupp = 0xDDE11203;
        public const uint WriteGenFail = 0xDDE11204;

        /// <summary> parameter index of the connection watchdog, whose replies carry no parameter header </summary>
        public const ushort SoltanoConIdx = 0xFFFF;
    }
}
