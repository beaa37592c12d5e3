using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    /// <summary>
    /// Result of a driver call: an error code (0 for success) and its class. Warnings (see
    /// SoltanoErr.IsError) count as success.
    /// </summary>
    public class DriverResult
    {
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
