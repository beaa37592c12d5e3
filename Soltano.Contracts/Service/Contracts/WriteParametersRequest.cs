/*
 * A client's list write: each parameter mapped to the value to write.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class WriteParametersRequest : ClientRequest
    {
        public Dictionary<Parameter, object> ParameterValues { get; set; }
    }
}
