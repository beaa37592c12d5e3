/*
 * Argument of OpenConnections: a list of single open requests, null until set.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class OpenConnectionsRequest : ClientRequest
    {
        public List<OpenConnectionRequest> ConnRequests { get; set; }
    }
}
