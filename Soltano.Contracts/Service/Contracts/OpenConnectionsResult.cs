/*
 * Answers OpenConnections with one result per connection and an overall error; the list-only
 * constructor uses new Error(), code 0, as that error.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class OpenConnectionsResult : ServerResult
    {
        public OpenConnectionsResult(List<OpenSingleConnectionResult> results) : this(new Error(), results) { }

        public OpenConnectionsResult(Error error, List<OpenSingleConnectionResult> results) : base(error)
        {
            Results = results;
        }

        public List<OpenSingleConnectionResult> Results { get; }
    }
}
