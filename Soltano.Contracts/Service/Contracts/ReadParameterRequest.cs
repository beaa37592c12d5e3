/*
 * Argument of ReadParameter, carrying the one parameter to read.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ReadParameterRequest : ClientRequest
    {
        public Parameter Parameter { get; set; }
    }
}
