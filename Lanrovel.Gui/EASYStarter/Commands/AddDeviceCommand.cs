/*
 * Bound to the Insert key through CommandBase, and executable only while a communication adapter
 * pool service exists. Execute first collects the connections of the devices already present, then
 * walks every available channel. It skips channels that fail to open and inserts a new device into
 * the current project for each newly found connection for which the device manager can create one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Adds the devices found online to the project: each channel of the communication is opened
    /// and searched, and a device is made for each connection that no device of the project has.
    /// </summary>
    public class AddDeviceCommand : CommandBase
    {
        public AddDeviceCommand()
            : base(Keys.Insert)
        {
        }

        public override bool CanExecute(object parameter)
        {
            return SystemManager.GetService<ICommunicationAdapterPool>() != null;
        }

        public override void Execute(object parameter)
        {
            var communication = SystemManager.GetService<ICommunication>();
            var deviceManager = SystemManager.GetService<IDeviceManager>();
            var projectManager = SystemManager.GetService<IProjectManager>();
            var connectionManager = SystemManager.GetService<IConnectionManager>();
            // Devices without a connection are left out, so the set holds only connections in use;
            // a connection that is found again is skipped instead of being added twice.
            var known = new HashSet<IConnection>(deviceManager.Devices.Select(connectionManager.GetConnection).Where(connection => connection != null));
            foreach (IChannel channel in SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels())
            {
                if (communication.Open(channel).HasError)
                {
                    // A channel that fails to open is skipped without a message, and the search
                    // goes on with the next channel.
                    continue;
                }

                foreach (IConnection connection in channel.CommunicationAdapter.SearchAvailableConnections(channel).Where(found => !known.Contains(found)))
                {
                    IDevice device = deviceManager.CreateDevice(connection);
                    // CreateDevice returns null when no device can be made for the connection;
                    // such connections are simply left out of the project.
                    if (device != null)
                    {
                        projectManager.Insert(projectManager.CurrentProject, device);
                    }
                }
            }
        }
    }
}
