/*
 * Answers ReadParameter with the parameter, the outcome and the value read. FromDriverResult wraps
 * the driver's result in a ServerResult and copies its Value; every other constructor leaves Value
 * null, since its setter is private.
 */
using System;
using Soltano.Driver.Contracts;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ReadParameterResult : ServerResult
    {
        public ReadParameterResult(Error error) : base(error) { }

        public ReadParameterResult(Parameter parameter, Error error) : base(error)
        {
            Parameter = parameter;
        }

        public ReadParameterResult(Parameter parameter, ServerResult result) : base(result)
        {
            Parameter = parameter;
        }

        public Parameter Parameter { get; }
        public object Value { get; private set; }

        public static ReadParameterResult FromDriverResult(Parameter parameter, DrvReadParameterResult result)
            => new ReadParameterResult(parameter, new ServerResult(result)) { Value = result.Value };
    }
}
