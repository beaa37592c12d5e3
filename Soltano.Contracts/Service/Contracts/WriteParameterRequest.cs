/*
 * Argument of WriteParameter: the parameter and the value to write to it.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class WriteParameterRequest : ClientRequest
    {
        public Parameter Parameter { get; set; }
        public object Value { get; set; }
    }
}
