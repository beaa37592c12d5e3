using System;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Service.Contracts
{
    /// <summary>
    /// Result of a service call: its error and whether it succeeded. A new result has succeeded;
    /// one built from an error has succeeded when the code is no error (a warning counts as
    /// success, see SoltanoErr.IsError). Batch calls set Success on their own.
    /// </summary>
    [Serializable]
    public class ServerResult
    {
        public ServerResult() : this(new Error()) { }

        public ServerResult(Error error)
        {
            Error = error;
            Success = !SoltanoErr.IsError(error.ErrorCode);
        }

        public ServerResult(uint errorCode, int errorClass) : this(new Error(errorCode, (uint)errorClass)) { }

        public ServerResult(ServerResult result)
        {
            Error = result.Error;
            Success = result.Success;
        }

        public ServerResult(DriverResult result) : this(new Error(result)) { }

        public Error Error { get; set; }
        public bool Success { get; set; }
        public bool Failed => !Success;

        public void SetSuccess(bool success = true) => Success = success;

        /// <summary> a result of the error, where a call takes a result </summary>
        public static implicit operator ServerResult(Error error) => new ServerResult(error);

        public static ServerResult FromDriverResult(DriverResult result) => new ServerResult(result);
    }
}
