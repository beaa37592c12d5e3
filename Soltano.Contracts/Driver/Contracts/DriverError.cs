using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    /// <summary> An error code with its class; a new one means no error. </summary>
    public class DriverError
    {
        public uint ErrorCode { get; set; }
        public LanrovelExtErrorClass ErrorClass { get; set; } = LanrovelExtErrorClass.Soltano;
    }
}
