/*
 * Answers CloseConnections with one result per connection and an overall error; the list-only
 * constructor uses new Error(), code 0, as that error.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class CloseConnectionsResult : ServerResult
    {
        public CloseConnectionsResult(List<CloseSingleConnectionResult> results) : this(new Error(), results) { }

        public CloseConnectionsResult(Error error, List<CloseSingleConnectionResult> results) : base(error)
        {
            Results = results;
        }

        public List<CloseSingleConnectionResult> Results { get; }
    }
}
