using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Model.Device;
using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Engineering.ConnectionManager.Contracts.Services
{
    /// <summary>The connections through which the devices of the project are reached.</summary>
    public interface IConnectionManager
    {
        /// <summary>The element's connection; null when it has none.</summary>
        IConnection GetConnection(IConnectableElement element);

        ConnectionState GetConnectionState(IDevice device);

        /// <summary>Closes the device's connection and takes it from the device.</summary>
        void Disconnect(IDevice device);
    }
}
