/*
 * Argument of CloseConnections: a list of connection handles, null until set.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class CloseConnectionRequests : ClientRequest
    {
        public List<uint> HandleConnections { get; set; }
    }
}
