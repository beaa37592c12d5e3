using System.Collections.Generic;
using Soltano.ErrorCodes;

namespace Soltano.Driver.Contracts
{
    /// <summary>
    /// Results of a list write, one per parameter, and the state of the whole call. NoErrCnt is
    /// counted by the callers.
    /// </summary>
    public class DrvWriteParametersResult : DriverResult
    {
        public List<DrvWriteParameterResult> WriteResults { get; } = new List<DrvWriteParameterResult>();
        public int NoErrCnt { get; set; }

        public DrvWriteParametersResult() { }

        public DrvWriteParametersResult(uint errorCode) : base(errorCode) { }

        public DrvWriteParametersResult(DriverResult result) : base(result) { }

        public DrvWriteParametersResult(IEnumerable<DrvWriteParameterResult> results)
        {
            WriteResults.AddRange(results);
        }

        /// <summary> every request fails with errorCode </summary>
        public DrvWriteParametersResult(IEnumerable<DrvWriteParameterRequest> requests, uint errorCode, LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano)
            : base(errorCode, errorClass)
        {
            foreach (var request in requests)
                WriteResults.Add(new DrvWriteParameterResult(request.Parameter, this));
        }

        public void Add(DrvWriteParameterResult result) => WriteResults.Add(result);

        /// <summary> takes over the results, and the state when it failed </summary>
        public void Add(DrvWriteParametersResult results)
        {
            WriteResults.AddRange(results.WriteResults);
            if (results.Failed)
                SetDrvRes(results);
        }
    }
}
