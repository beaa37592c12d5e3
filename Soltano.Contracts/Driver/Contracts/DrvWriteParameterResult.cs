/*
 * Reports a driver's write of one parameter: always the parameter, plus an error code and class or
 * another result's state; the one-argument constructor leaves the DriverResult state at its
 * default.
 */
using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    public class DrvWriteParameterResult : DriverResult
    {
        public DrvParameter Parameter { get; }

        public DrvWriteParameterResult(DrvParameter parameter)
        {
            Parameter = parameter;
        }

        public DrvWriteParameterResult(DrvParameter parameter, uint errorCode, LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano)
            : base(errorCode, errorClass)
        {
            Parameter = parameter;
        }

        public DrvWriteParameterResult(DrvParameter parameter, DriverResult result) : base(result)
        {
            Parameter = parameter;
        }
    }
}
