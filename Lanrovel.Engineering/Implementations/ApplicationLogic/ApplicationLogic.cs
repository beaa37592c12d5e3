/*
 * Works on the current project through the injected ProjectManager and DeviceManager. Removing a
 * device takes it out of the project first and then deletes it from the device manager; adding an
 * unidentified device wraps the connection with its reason and inserts it into the current
 * project.
 */
using Lanrovel.Engineering.ApplicationLogic.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Model.Device.Identification;
using Lanrovel.Model.ProjectManager;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.ApplicationLogic
{
    /// <summary>Removes devices from the project and adds unidentified ones at its root.</summary>
    internal sealed class ApplicationLogic : IApplicationLogic
    {
        /// <summary>
        /// Unity sets these properties when it resolves the class; they are null until then.
        /// </summary>
        [Dependency]
        public IProjectManager ProjectManager { get; set; }

        [Dependency]
        public IDeviceManager DeviceManager { get; set; }

        public void RemoveDevice(IDevice device)
        {
            this.ProjectManager.Remove(device);
            this.DeviceManager.DeleteDevice(device);
        }

        public IProjectElement AddUnidentifiedDevice(IConnection connection, UnidentificationReason reason)
        {
            var device = new UnidentifiedDevice(connection, reason);
            this.ProjectManager.Insert(this.ProjectManager.CurrentProject, device);
            return device;
        }

        /// <summary>
        /// Only the result's connection is used; the rest of the identification result is ignored.
        /// </summary>
        public IProjectElement AddUnidentifiedDevice(IdentificationResult identificationResult, UnidentificationReason reason)
        {
            return this.AddUnidentifiedDevice(identificationResult.Connection, reason);
        }
    }
}
