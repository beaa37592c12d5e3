using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    /// <summary>
    /// Result of a driver call: an error code (0 for success) and its class. Warnings (see
    /// SoltanoErr.IsError) count as success.
    /// </summary>
    public class DriverResult
    {
        /// <summary> codes of the low-level device drivers (USB): no answer in time, a bad argument, an empty frame, no such device </summary>
        public const uint LLDD_RESULT_COMMAND_TIMEOUT = 0xDDE11901;
        public const uint LLDD_RESULT_INVALID_PARAMETER = 0xDDE11902;
        public const uint LLDD_RESULT_INVALID_TRANSMIT_BUFFER = 0xDDE11903;
        public const uint LLDD_RESULT_DEVICE_NA = 0xDDE11904;

        public uint ErrorCode { get; set; }
        public LanrovelExtErrorClass ErrorClass { get; set; } = LanrovelExtErrorClass.Soltano;
        public bool Failed => SoltanoErr.IsError(ErrorCode);
        public bool Success => !Failed;

        public DriverResult() { }

        public DriverResult(uint errorCode, LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano)
        {
            ErrorCode = errorCode;
            ErrorClass = errorClass;
        }

        public DriverResult(int errorCode, LanrovelExtErrorClass errorClass) : this((uint)errorCode, errorClass) { }

        public DriverResult(DriverResult result) : this(result.ErrorCode, result.ErrorClass) { }

        public DriverResult(DriverError error) : this(error.ErrorCode, error.ErrorClass) { }

        /// <summary> takes over the state of result </summary>
        public void SetDrvRes(DriverResult result)
        {
            ErrorCode = result.ErrorCode;
            ErrorClass = result.ErrorClass;
        }
    }
}
