/*
 * Declares the WCF contract clients use to reach communication drivers: a client registers and
 * keeps itself alive, opens a channel on a driver, scans it, opens connections, reads and writes
 * parameters, and can gather parameters into monitoring groups and poll them for updates.
 * OpenChannel, OpenConnection, CreateMonitoringGroup and AddMonitoringParameter answer with a
 * HandleResult, and the close and remove requests name their target by a uint handle. Each
 * operation takes one request object, and all but the two client-info calls answer with a result
 * object.
 */
using System.ServiceModel;

namespace Soltano.Service.Contracts
{
    /// <summary> The service's contract: clients, drivers, channels, connections, parameters and monitoring. </summary>
    [ServiceContract]
    public interface ISoltanoService
    {
        [OperationContract] HandleResult RegisterClient(RegisterClientRequest request);
        [OperationContract] ServerResult UnregisterClient(UnregisterClientRequest request);
        [OperationContract] ServerResult ClientLifetime(ClientLifetimeRequest request);
        /// <summary>
        /// Returns nothing, so no result reports whether the info was stored.
        /// </summary>
        [OperationContract] void SetClientInfo(SetClientInfoRequest request);
        [OperationContract] void DeleteClientInfo(DeleteClientInfoRequest request);
        [OperationContract] AvailableDriversResult GetAvailableDrivers(GetAvailableDriversRequest request);
        [OperationContract] HandleResult OpenChannel(OpenChannelRequest request);
        [OperationContract] ServerResult CloseChannel(CloseChannelRequest request);
        [OperationContract] ScanResult Scan(ScanRequest request);
        /// <summary>
        /// Takes the same ScanRequest as Scan but answers with ScanResultExtended.
        /// </summary>
        [OperationContract] ScanResultExtended ScanExtended(ScanRequest request);
        [OperationContract] ServerResult ConfigureDevice(ConfigureDeviceRequest request);
        [OperationContract] HandleResult OpenConnection(OpenConnectionRequest request);
        /// <summary>
        /// Batch form: one OpenConnectionsResult holds a result for each request in ConnRequests.
        /// </summary>
        [OperationContract] OpenConnectionsResult OpenConnections(OpenConnectionsRequest request);
        [OperationContract] ServerResult CloseConnection(CloseConnectionRequest request);
        [OperationContract] CloseConnectionsResult CloseConnections(CloseConnectionRequests request);
        [OperationContract] ReadParameterResult ReadParameter(ReadParameterRequest request);
        [OperationContract] ReadParametersResult ReadParameters(ReadParametersRequest request);
        /// <summary>
        /// Its request has no fields beyond the ClientRequest base, and it answers like
        /// ReadParameters.
        /// </summary>
        [OperationContract] ReadParametersResult ReadParametersOverrunData(ReadParametersOverrunDataRequest request);
        [OperationContract] WriteParameterResult WriteParameter(WriteParameterRequest request);
        [OperationContract] WriteParametersResult WriteParameters(WriteParametersRequest request);
        [OperationContract] HandleResult CreateMonitoringGroup(CreateMonitoringGroupRequest request);
        [OperationContract] ServerResult CloseMonitoringGroup(CloseMonitoringGroupRequest request);
        [OperationContract] HandleResult AddMonitoringParameter(AddMonitoringParameterRequest request);
        [OperationContract] AddMonitoringParametersResult AddMonitoringParameters(AddMonitoringParametersRequest request);
        [OperationContract] ServerResult RemoveMonitoringParameter(RemoveMonitoringParameterRequest request);
        [OperationContract] RemoveMonitoringParametersResult RemoveMonitoringParameters(RemoveMonitoringParametersRequest request);
        [OperationContract] MonitoringResult GetMonitoringUpdates(GetMonitoringUpdatesRequest request);
        [OperationContract] MonitoringResult GetMonitoringUpdatesOverrunData(GetMonitoringUpdatesOverrunDataRequest request);
        /// <summary>
        /// Same request as GetMonitoringUpdates, but answers with MonitoringResultWithOverrun.
        /// </summary>
        [OperationContract] MonitoringResultWithOverrun GetMonitoringUpdatesWithOverrun(GetMonitoringUpdatesRequest request);
        [OperationContract] MonitoringResultWithOverrun GetMonitoringUpdatesOverrunDataWithOverrun(GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt request);
        [OperationContract] MonitoringGroupStateResult GetMonitoringGroupState(GetMonitoringGroupStateRequest request);
        [OperationContract] ServerResult SetMonitoringGroupState(SetMonitoringGroupStateRequest request);
        [OperationContract] MonitoringGroupRefreshTimeResult GetMonitoringGroupRefreshTime(GetMonitoringGroupRefreshTimeRequest request);
        [OperationContract] ServerResult SetMonitoringGroupRefreshTime(SetMonitoringGroupRefreshTimeRequest request);
    }
}
