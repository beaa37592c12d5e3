/*
 * Pairs an error code with its class in the service's results. The parameterless form is code 0 in
 * the Soltano class, and a DriverResult's code and class copy in. IsDifferent counts null, or a
 * change in either field, as different.
 */
using System;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Service.Contracts
{
    /// <summary> An error code (0: no error) and its class. </summary>
    [Serializable]
    public class Error
    {
        public Error() : this(0) { }

        public Error(uint errorCode, uint errorClass = (uint)LanrovelExtErrorClass.Soltano)
        {
            ErrorCode = errorCode;
            ErrorClass = errorClass;
        }

        public Error(DriverResult result) : this(result.ErrorCode, (uint)result.ErrorClass) { }

        public uint ErrorCode { get; }
        public uint ErrorClass { get; }

        public bool IsDifferent(Error other) => other == null || other.ErrorCode != ErrorCode || other.ErrorClass != ErrorClass;
    }
}
