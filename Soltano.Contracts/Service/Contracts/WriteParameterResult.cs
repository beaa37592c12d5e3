/*
 * Result of writing one parameter: the parameter and its error. Success comes from that error, so
 * a warning code still counts as success.
 */
using System;
using Soltano.Driver.Contracts;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class WriteParameterResult : ServerResult
    {
        /// <summary>
        /// Parameter stays null here.
        /// </summary>
        public WriteParameterResult(Error error) : base(error) { }

        public WriteParameterResult(Parameter parameter, Error error) : base(error)
        {
            Parameter = parameter;
        }

        public Parameter Parameter { get; }

        /// <summary>
        /// Wraps the driver's write result in an Error, so Success follows its code.
        /// </summary>
        public static WriteParameterResult FromDriverResult(Parameter parameter, DrvWriteParameterResult result)
            => new WriteParameterResult(parameter, new Error(result));
    }
}
