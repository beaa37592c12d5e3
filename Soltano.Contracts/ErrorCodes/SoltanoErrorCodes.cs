/*
 * Soltano error codes; ErrNotInit is the framework's own value, not a separate code.
 */
namespace Soltano.ErrorCodes
{
    public static class SoltanoErrorCodes
    {
        public const uint ErrNotInit = LanrovelErrorCodes.ErrNotInit;
        public const uint ErrComm = 0xDDE11014;
    }
}
