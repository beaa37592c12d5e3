/*
 * Defines what the service calls on a communication driver: log setup, initialization and
 * shutdown; scanning for connections; connecting and disconnecting by connection string; device
 * configuration; and reading and writing parameters singly or in batches. Each operation answers
 * with a DriverResult or a subclass carrying its data.
 */
using System.Collections.Generic;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Contracts
{
    /// <summary> A communication driver as the service loads and drives it. </summary>
    public interface IDriver
    {
        string Name { get; }
        string Id { get; }
        uint MonitoringReadCycle { get; }

        void InitLog(ISoltanoLog log = null, ISoltanoLogSvc logSvc = null);
        DriverResult Initialize();
        void Shutdown();
        DrvScanResult Scan(string configData);
        DrvScanResultExtended ScanExtended(string configData);
        DriverResult ConfigureDevice(IDictionary<string, object> configData);
        DriverResult Connect(string connection, string configData = "");
        DriverResult Disconnect(string connection);
        DrvReadParameterResult ReadParameter(DrvParameter parameter);
        DrvReadParametersResult ReadParameters(IEnumerable<DrvParameter> parameters);
        DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest valuePerParameter);
        DrvWriteParametersResult WriteParameters(ICollection<DrvWriteParameterRequest> valuesPerParameters);
    }
}
