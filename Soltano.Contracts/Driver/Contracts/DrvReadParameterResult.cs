/*
 * Holds a driver's answer to one parameter read: always the parameter, and either the value read,
 * an error code and class, or the state of another DriverResult. Only the value constructor and
 * the raw-response one, which stores the response bytes as Value, set Value; the others leave it
 * null.
 */
using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    public class DrvReadParameterResult : DriverResult
    {
        public DrvParameter Parameter { get; }
        public object Value { get; }

        public DrvReadParameterResult(DrvParameter parameter, object value)
        {
            Parameter = parameter;
            Value = value;
        }

        public DrvReadParameterResult(DrvParameter parameter, uint errorCode, LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano)
            : base(errorCode, errorClass)
        {
            Parameter = parameter;
        }

        public DrvReadParameterResult(DrvParameter parameter, DriverResult result) : base(result)
        {
            Parameter = parameter;
        }

        /// <summary> the state of result with the raw response as the value </summary>
        public DrvReadParameterResult(DrvParameter parameter, DriverResult result, byte[] value) : base(result)
        {
            Parameter = parameter;
            Value = value;
        }
    }
}
