using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    /// <summary> Errors the service gives for a driver call that cannot reach the driver or its device. </summary>
    public static class DrvError
    {
        /// <summary> the driver's channel is not open (not initialized) </summary>
        public const uint E_SOLTANO_NOT_OPEN = LanrovelErrorCodes.ErrNotInit;
        /// <summary> the device of the connection is offline, as the drivers report it </summary>
        public const uint E_SOLTANO_CONNECTION_OFFLINE = LanrovelErrorCodes.ErrNodeOffline;
    }
}
