using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    /// <summary> Error codes of driver results. </summary>
    public enum DriverErrors : uint
    {
        /// <summary> the device (slave or net program) is offline </summary>
        DrvNetSlaveOffline = LanrovelErrorCodes.ErrNodeOffline,
    }
}
