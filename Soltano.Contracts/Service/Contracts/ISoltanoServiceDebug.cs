using System.ServiceModel;

namespace Soltano.Service.Contracts
{
    /// <summary> Diagnostics: the service writes its lists, and the client's text, to its log. </summary>
    [ServiceContract]
    public interface ISoltanoServiceDebug
    {
        [OperationContract] void ListDrivers();
        [OperationContract] void ListClients();
        [OperationContract] void ListChannels();
        [OperationContract] void ListConnections();
        [OperationContract] void ListMonitoringGroups();
        [OperationContract] void ListParametersInMonitoringGroup(ListParametersInMonitoringGroupRequest request);
        [OperationContract] void ClientLog(ClientLogRequest request);
    }
}
