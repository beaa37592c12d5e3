/*
 * Maps each connectable element to its connection in a weak table, so an entry lasts only while
 * the element is alive. Connect replaces any earlier mapping; GetConnectionState reports Connected
 * only for an open connection; Disconnect drops the mapping and, when the connection was open,
 * closes it and makes DeviceItems forget the definitions made on it.
 */
using System.Runtime.CompilerServices;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Implementations.ConnectionManager
{
    /// <summary>The connection of each device, given to it when it was created on that connection.</summary>
    internal sealed class DeviceConnections : IConnectionManager
    {
        private readonly ConditionalWeakTable<IConnectableElement, IConnection> connections = new ConditionalWeakTable<IConnectableElement, IConnection>();

        /// <summary>
        /// Unity sets this property when it resolves the class.
        /// </summary>
        [Microsoft.Practices.Unity.Dependency]
        public ICommunication Communication { get; set; }

        public IConnection GetConnection(IConnectableElement element)
        {
            // Null where the element has no mapping.
            return this.connections.TryGetValue(element, out IConnection connection) ? connection : null;
        }

        public ConnectionState GetConnectionState(IDevice device)
        {
            // No mapping and a closed connection both give Offline.
            return this.GetConnection(device)?.IsOpen == true ? ConnectionState.Connected : ConnectionState.Offline;
        }

        public void Disconnect(IDevice device)
        {
            IConnection connection = this.GetConnection(device);
            // The mapping goes before the close, so GetConnection already returns null for the
            // device while the connection is closed.
            this.connections.Remove(device);
            if (connection != null && connection.IsOpen)
            {
                this.Communication.Close(connection);
                SystemManager.GetService<DeviceItems>().Forget(connection);
            }
        }

        internal void Connect(IConnectableElement element, IConnection connection)
        {
            // ConditionalWeakTable.Add throws on a key it already holds, so the old entry is
            // removed first.
            this.connections.Remove(element);
            this.connections.Add(element, connection);
        }
    }
}
