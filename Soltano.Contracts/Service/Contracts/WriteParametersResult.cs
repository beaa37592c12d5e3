using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltano.Service.Contracts
{
    /// <summary> Results of a list write, one per parameter. </summary>
    [Serializable]
    public class WriteParametersResult : ServerResult
    {
        public WriteParametersResult(Error error) : base(error) { }

        public WriteParametersResult(IEnumerable<WriteParameterResult> writeResults, Error error) : base(error)
        {
            WriteResults = writeResults.ToList();
        }

        public List<WriteParameterResult> WriteResults { get; } = new List<WriteParameterResult>();

        /// <summary> the results that failed </summary>
        public int ErrorCnt => WriteResults.Count(result => result.Failed);
    }
}
