/*
 * Error codes in ECE naming; the not-initialized code equals the framework's ErrNotInit.
 */
namespace Soltano.ErrorCodes
{
    public static class SoltanoErrorCodesErc
    {
        public const uint ECE_DRV_NOT_INITIALIZED = LanrovelErrorCodes.ErrNotInit;
        public const uint ECE_DRV_NO_IP_ADDRESS_FOUND = 0xDDE11701;
    }
}
