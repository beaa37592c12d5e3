using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace SoltanoService.Tests
{
    /// <summary>
    /// A driver the worker finds in the test folder, as it finds the real ones: one device "dev1"
    /// whose parameters hold what was written, or what a test set in Values. A parameter never
    /// written reads as an invalid parameter.
    /// </summary>
    public class TestDriver : IDriver
    {
        public const string DriverId = "Test.Driver";
        public static readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();

        public string Name => DriverId;
        public string Id => DriverId;
        public uint MonitoringReadCycle => 50;

        public void InitLog(ISoltanoLog log = null, ISoltanoLogSvc logSvc = null) { }
        public DriverResult Initialize() => new DriverResult();
        public void Shutdown() { }
        public DrvScanResult Scan(string configData) => new DrvScanResult(new[] { "dev1" });
        public DrvScanResultExtended ScanExtended(string configData) => new DrvScanResultExtended(new DrvScanResultPerDevice[0]);
        public DriverResult ConfigureDevice(IDictionary<string, object> configData) => new DriverResult();
        public DriverResult Connect(string connection, string configData = "") => new DriverResult(connection == "dev1" ? LSD.Good : LanrovelErrorCodes.ErrConnectionInvalid);
        public DriverResult Disconnect(string connection) => DisconnectThrows ? throw new System.InvalidOperationException("disconnect failed") : new DriverResult();

        /// <summary> set by a test: the disconnect throws, as a driver's may </summary>
        public static volatile bool DisconnectThrows;

        public DrvReadParameterResult ReadParameter(DrvParameter parameter)
            => Values.TryGetValue(parameter.ParamId, out var value) ? new DrvReadParameterResult(parameter, value) : new DrvReadParameterResult(parameter, LanrovelErrorCodes.ErrParamInvalid);

        public DrvReadParametersResult ReadParameters(IEnumerable<DrvParameter> parameters) => new DrvReadParametersResult(parameters.Select(ReadParameter));

        public DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest request)
        {
            Values[request.Parameter.ParamId] = request.Value;
            return new DrvWriteParameterResult(request.Parameter);
        }

        public DrvWriteParametersResult WriteParameters(ICollection<DrvWriteParameterRequest> requests) => new DrvWriteParametersResult(requests.Select(WriteParameter));
    }
}
