namespace Soltano.ErrorCodes
{
    /// <summary>
    /// Transport fault bits, OR-ed into one code: FaultCommunication with FaultCommLost gives
    /// 0xDDE11721 (connection lost), with Generic 0xDDE11722 (not connected).
    /// </summary>
    public static class LanrovelError
    {
        public const uint FaultCommunication = 0xDDE11720;
        public const uint FaultCommLost = 0x1;
        public const uint Generic = 0x2;
        public const uint BadParameter = 0x4;
        public const uint BadArgument = 0x8;
    }
}
