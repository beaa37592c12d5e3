/*
 * Lists the calls a client makes: register, open a channel and connections, read or write
 * parameters, run monitoring groups, close them again, and the diagnostic listings. Handles from
 * one call feed the next ones. A HandleResult's Handle comes back as HandleClient in every
 * ClientRequest, as HandleGroup in group requests and as HandleConnection in each Parameter.
 */
using System.Collections.Generic;
using Soltano.Service.Contracts;

namespace Soltano.Service.Worker.Contracts
{
    /// <summary>
    /// The service worker behind the WCF front end. The calls that can reply in parts take the
    /// binding's size limit (bindingBufferFillLimit).
    /// </summary>
    public interface ISoltanoServerWorker
    {
        IEnumerable<string> RegisteredClients { get; }

        HandleResult RegisterClient(RegisterClientRequest request);
        ServerResult UnregisterClient(UnregisterClientRequest request, bool pingCall = true);
        ServerResult ClientLifetime(ClientLifetimeRequest request);
        void SetClientInfo(SetClientInfoRequest request);
        void DeleteClientInfo(DeleteClientInfoRequest request);
        AvailableDriversResult GetAvailableDrivers(GetAvailableDriversRequest request);
        HandleResult OpenChannel(OpenChannelRequest request);
        ServerResult CloseChannel(CloseChannelRequest request);
        ScanResult Scan(ScanRequest request);
        ScanResultExtended ScanExtended(ScanRequest request);
        ServerResult ConfigureDevice(ConfigureDeviceRequest request);
        HandleResult OpenConnection(OpenConnectionRequest request);
        /// <summary>
        /// Each OpenSingleConnectionResult carries its OpenConnectionRequest, so a failed entry can
        /// be traced to the request it came from.
        /// </summary>
        OpenConnectionsResult OpenConnections(OpenConnectionsRequest request);
        ServerResult CloseConnection(CloseConnectionRequest request);
        CloseConnectionsResult CloseConnections(CloseConnectionRequests request);
        ReadParameterResult ReadParameter(ReadParameterRequest request);
        /// <summary>
        /// A reply that does not fit bindingBufferFillLimit comes back with DataOverrun set; the
        /// further parts come from ReadParametersOverrunData, which takes a limit too.
        /// </summary>
        ReadParametersResult ReadParameters(ReadParametersRequest request, int bindingBufferFillLimit = int.MaxValue);
        ReadParametersResult ReadParametersOverrunData(ReadParametersOverrunDataRequest request, int bindingBufferFillLimit = int.MaxValue);
        WriteParameterResult WriteParameter(WriteParameterRequest request);
        WriteParametersResult WriteParameters(WriteParametersRequest request);
        HandleResult CreateMonitoringGroup(CreateMonitoringGroupRequest request);
        ServerResult CloseMonitoringGroup(CloseMonitoringGroupRequest request);
        /// <summary>
        /// RemoveMonitoringParameterResult and each MonitoringParameterResult name the entry by the
        /// Handle returned here.
        /// </summary>
        HandleResult AddMonitoringParameter(AddMonitoringParameterRequest request);
        AddMonitoringParametersResult AddMonitoringParameters(AddMonitoringParametersRequest request);
        ServerResult RemoveMonitoringParameter(RemoveMonitoringParameterRequest request);
        RemoveMonitoringParametersResult RemoveMonitoringParameters(RemoveMonitoringParametersRequest request);
        MonitoringResultWithOverrun GetMonitoringUpdatesWithOverrun(GetMonitoringUpdatesRequest request, int bindingBufferFillLimit = int.MaxValue);
        MonitoringResultWithOverrun GetMonitoringUpdatesOverrunData(GetMonitoringUpdatesOverrunDataRequest request, int bindingBufferFillLimit = int.MaxValue);
        /// <summary>
        /// This overload differs only by its request, which adds PreRxItemsCnt.
        /// </summary>
        MonitoringResultWithOverrun GetMonitoringUpdatesOverrunData(GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt request, int bindingBufferFillLimit = int.MaxValue);
        MonitoringGroupStateResult GetMonitoringGroupState(GetMonitoringGroupStateRequest request);
        ServerResult SetMonitoringGroupState(SetMonitoringGroupStateRequest request);
        MonitoringGroupRefreshTimeResult GetMonitoringGroupRefreshTime(GetMonitoringGroupRefreshTimeRequest request);
        ServerResult SetMonitoringGroupRefreshTime(SetMonitoringGroupRefreshTimeRequest request);
        /// <summary>
        /// The same listings as ISoltanoServiceDebug, without its ClientLog.
        /// </summary>
        void ListDrivers();
        void ListClients();
        void ListChannels();
        void ListConnections();
        void ListMonitoringGroups();
        void ListParametersInMonitoringGroup(ListParametersInMonitoringGroupRequest request);
    }
}
