/*
 * Uint error codes of the driver framework; the two Soltano code tables reuse ErrNotInit by
 * reference, so all three not-initialized names compare equal.
 */
namespace Soltano.ErrorCodes
{
    /// <summary> Error codes of the driver framework. </summary>
    public static class LanrovelErrorCodes
    {
        public const uint ErrFuncNotProvided = 0xDDE11001;
        public const uint ErrConnectionInvalid = 0xDDE11002;
        public const uint ErrNotInit = 0xDDE11004;
        public const uint ErrDataInvalid = 0xDDE1100A;
        public const uint ErrReadTimeout = 0xDDE11010;
        public const uint ErrNodeOffline = 0xDDE11011;
        public const uint ErrReadAborted = 0xDDE11012;
        public const uint ErrConfigFormat = 0xDDE11013;
        public const uint ErrParamInvalid = 0xDDE11101;
    }
}
