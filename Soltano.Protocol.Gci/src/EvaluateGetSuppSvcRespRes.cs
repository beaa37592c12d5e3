using System.Collections.Generic;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
    public class EvaluateGetSuppSvcRespRes : DriverResult
    {
        /// <summary> P1 to P4 of the response </summary>
        public List<uint> SuppSvc { get; }

        public EvaluateGetSuppSvcRespRes(List<uint> suppSvc)
        {
            SuppSvc = suppSvc;
        }

        public EvaluateGetSuppSvcRespRes(uint errorCode, LanrovelExtErrorClass errorClass) : base(errorCode, errorClass) { }
    }
}
