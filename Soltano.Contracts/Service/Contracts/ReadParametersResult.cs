using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltano.Service.Contracts
{
    /// <summary>
    /// Results of a list read, one per parameter. DataOverrun: the reply holds only a part; the
    /// rest is fetched with ReadParametersOverrunData.
    /// </summary>
    [Serializable]
    public class ReadParametersResult : ServerResult
    {
        public ReadParametersResult() { }

        public ReadParametersResult(Error error) : base(error) { }

        public ReadParametersResult(List<ReadParameterResult> readResults, Error error) : base(error)
        {
            ReadResults = readResults;
        }

        public List<ReadParameterResult> ReadResults { get; set; } = new List<ReadParameterResult>();
        public bool DataOverrun { get; set; }

        /// <summary> the results that failed </summary>
        public int ErrorCnt => ReadResults.Count(result => result.Failed);
    }
}
