/*
 * Argument of ReadParameters: the parameters to read, null until set.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ReadParametersRequest : ClientRequest
    {
        public List<Parameter> Parameters { get; set; }
    }
}
