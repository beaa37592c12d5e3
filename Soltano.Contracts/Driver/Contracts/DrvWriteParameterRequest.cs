/*
 * Pairs a parameter with the value a driver should write to it, both fixed at construction.
 */
namespace Soltano.Driver.Contracts
{
    public class DrvWriteParameterRequest
    {
        public DrvWriteParameterRequest(DrvParameter parameter, object value)
        {
            Parameter = parameter;
            Value = value;
        }

        public DrvParameter Parameter { get; }
        public object Value { get; }
    }
}
