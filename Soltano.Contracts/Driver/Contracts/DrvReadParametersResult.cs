using System.Collections.Generic;

namespace Soltano.Driver.Contracts
{
    /// <summary>
    /// Results of a list read, one per parameter, and the state of the whole call. NoErrCnt is
    /// counted by the callers.
    /// </summary>
    public class DrvReadParametersResult : DriverResult
    {
        public List<DrvReadParameterResult> ReadResults { get; } = new List<DrvReadParameterResult>();
        public int NoErrCnt { get; set; }

        public DrvReadParametersResult() { }

        public DrvReadParametersResult(uint errorCode) : base(errorCode) { }

        public DrvReadParametersResult(IEnumerable<DrvReadParameterResult> results)
        {
            ReadResults.AddRange(results);
        }

        /// <summary> every parameter fails with errorCode </summary>
        public DrvReadParametersResult(IEnumerable<DrvParameter> parameters, uint errorCode) : this(parameters, new DriverResult(errorCode)) { }

        /// <summary> every parameter fails with the state of result </summary>
        public DrvReadParametersResult(IEnumerable<DrvParameter> parameters, DriverResult result) : base(result)
        {
            foreach (var parameter in parameters)
                ReadResults.Add(new DrvReadParameterResult(parameter, result));
        }

        public void Add(DrvReadParameterResult result) => ReadResults.Add(result);

        /// <summary> takes over the results, and the state when it failed </summary>
        public void Add(DrvReadParametersResult results)
        {
            ReadResults.AddRange(results.ReadResults);
            if (results.Failed)
                SetDrvRes(results);
        }
    }
}
