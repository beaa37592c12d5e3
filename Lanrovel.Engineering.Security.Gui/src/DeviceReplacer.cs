/*
 * Replaces a device entry in the project with a freshly identified one on the same connection.
 * RefreshDevice removes a known device but keeps its connection and any device link, while
 * RefreshUnidentifiedDevice removes an unidentified entry. Both then try to open the connection,
 * run the identification dialog through IdentifyDevice, and select the result in the navigator.
 * Insert turns an identification item into either a device in the project's online folder or an
 * unidentified-device entry. Services come from lazily injected properties.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using Lanrovel.Engineering.ApplicationController.Contracts.Services;
using Lanrovel.Engineering.ApplicationLogic.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ParameterStateManager.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Gui.DeviceInsertionControls.Online;
using Lanrovel.Model.Device;
using Lanrovel.Model.ProjectManager;
using Microsoft.Practices.Unity;
using System.Threading;

namespace Lanrovel.Engineering.Security.Gui
{
    public class DeviceReplacer
    {

#region Variables

        private ISecurityService _securityService;
        private IConnectionManager _connectionManager;
        private IApplicationController _applicationController;
        private ICommunication _communication;
        private IApplicationLogic _applicationLogic;
        private IProjectManager _projectManager;
        private IParameterStateManager _parameterStateManager;

#endregion


#region Properties

        /// <summary>
        /// Every service property works the same way. Reading it while the backing field is null
        /// calls SystemManager.InjectServices(this), and the getter returns the field afterwards,
        /// so it can still be null if injection did not set it. The setter is what the Unity
        /// [Dependency] attribute targets.
        /// </summary>
        [Dependency]
        public ISecurityService SecurityService
        {
            get
            {
                if (_securityService == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _securityService;
            }
            set
            {
                _securityService = value;
            }
        }


        [Dependency]
        public IProjectManager ProjectManager
        {
            get
            {
                if (_projectManager == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _projectManager;
            }
            set
            {
                _projectManager = value;
            }
        }


        [Dependency]
        public IParameterStateManager ParameterStateManager
        {
            get
            {
                if (_parameterStateManager == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _parameterStateManager;
            }
            set
            {
                _parameterStateManager = value;
            }
        }


        [Dependency]
        public IConnectionManager ConnectionManager
        {
            get
            {
                if (_connectionManager == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _connectionManager;
            }
            set
            {
                _connectionManager = value;
            }
        }


        [Dependency]
        public IApplicationController ApplicationController
        {
            get
            {
                if (_applicationController == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _applicationController;
            }
            set
            {
                _applicationController = value;
            }
        }


        [Dependency]
        public IApplicationLogic ApplicationLogic
        {
            get
            {
                if (_applicationLogic == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _applicationLogic;
            }
            set
            {
                _applicationLogic = value;
            }
        }
        

        [Dependency]
        public ICommunication Communication
        {
            get
            {
                if (_communication == null)
                {
                    SystemManager.InjectServices(this);
                }
                return _communication;
            }
            set
            {
                _communication = value;
            }
        }

#endregion


#region Methods

        public void RefreshDevice(IDevice device)
        {
            // The connection and the link are read first because the next lines disconnect and
            // delete the device, and the new device is identified on this same connection.
            IConnection connection = ConnectionManager.GetConnection(device);
            IDevice linkedDevice = null;
            IDeviceLinks deviceLinks = SystemManager.GetService<IDeviceLinks>();

            // A link is restored only for a device that already had one; otherwise linkedDevice
            // stays null.
            if (deviceLinks.HasLink(device))
            {
                linkedDevice = deviceLinks.GetLinkedDevice(device);
            }

            ConnectionManager.Disconnect(device);
            SystemManager.GetService<IDeviceManager>().DeleteDevice(device);

            // The wait cursor covers the reconnect attempts and identification. The finally block
            // restores the default cursor even if either throws.
            Cursor.Current = Cursors.WaitCursor;
            
            try
            {
                if (!connection.IsOpen)
                {
                    // The post-increment test lets the body run with attempts 0 through 4, so Open
                    // is called up to five times. Each failed call is followed by a 4-second
                    // pause, about 20 seconds in all. IdentifyDevice is called whether or not the
                    // last attempt opened the connection.
                    int attempts = 0;
                    IResult result;
                    
                    do
                    {
                        result = Communication.Open(connection);
                        if (result.HasError)
                        {
                            Thread.Sleep(4000);
                        }
                        if (!result.HasError)
                        {
                            break;
                        }
                    } while (attempts++ < 4);
                }

                // Passing the old device makes IdentifyDevice remove it through ApplicationLogic
                // only after an identification item has been accepted.
                var newDevice = IdentifyDevice(connection, device);
                // The link is re-created only when the result is an IDevice; a null result fails
                // the pattern and skips this step.
                if (linkedDevice != null && newDevice is IDevice newDev)
                {
                    deviceLinks.AddDeviceLink(linkedDevice, newDev, false);
                }
                
                SystemManager.GetService<Navigator.Contracts.Services.INavigator>().SelectElement(newDevice);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }


        public void RefreshUnidentifiedDevice(IUnidentifiedDevice unidentifiedDevice, IConnection connection)
        {
            // The entry is removed first, so if identification is cancelled, nothing for this
            // connection is inserted again.
            ProjectManager.Remove(unidentifiedDevice);

            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // Same retry scheme as RefreshDevice: up to five Open calls, each failure followed
                // by a 4-second pause.
                if (!connection.IsOpen)
                {
                    int attempts = 0;
                    IResult result;
                    
                    do
                    {
                        result = Communication.Open(connection);
                        if (result.HasError)
                        {
                            Thread.Sleep(4000);
                        }
                        if (!result.HasError)
                        {
                            break;
                        }
                    } while (attempts++ < 4);
                }

                var newDevice = IdentifyDevice(connection);
                
                SystemManager.GetService<Navigator.Contracts.Services.INavigator>().SelectElement(newDevice);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        
        
        /// <summary>
        /// Runs the modal identification dialog for this one connection. Only the first item that
        /// is neither aborted nor missing a result is inserted, and any later items are ignored.
        /// Returns null when the dialog is not confirmed with OK or no item qualifies; in that case
        /// the optional old device is not removed.
        /// </summary>
        private IProjectElement IdentifyDevice(IConnection connection, IDevice device = null)
        {
            var scanList = new List<IdentificationInfo> { new IdentificationInfo(connection) };

            using (var identificationForm = new IdentificationForm(scanList))
            {
                if (identificationForm.ShowDialog() == DialogResult.OK)
                {
                    foreach (var identificationItem in identificationForm.IdentificationItems)
                    {
                        if (identificationItem.Aborted || identificationItem.IdentificationResult == null)
                        {
                            continue;
                        }
                        var result = Insert(identificationItem);
                        if (device != null)
                        {
                            // Removal happens after Insert, whatever Insert returned.
                            ApplicationLogic.RemoveDevice(device);
                        }

                        return result;
                    }
                }
            }

            return null;
        }
        
        
        /// <summary>
        /// The checks run in this order: no connection returns null; aborted returns an
        /// unidentified entry built from the connection; a missing result returns null. A device
        /// whose creation is permitted goes into the online folder, and any other result becomes an
        /// unidentified entry built from the identification result.
        /// </summary>
        private IProjectElement Insert(IdentificationItem item)
        {
            if (item?.Connection == null)
            {
                return null;
            }

            // Device could not be identified.
            if (item.Aborted)
            {
                return ApplicationLogic.AddUnidentifiedDevice(item.Connection, UnidentificationReason.None);
            }

            // No IdentificationResult available.
            if (item.IdentificationResult == null)
            {
                return null;
            }

            // ModelInformation exists and device creation is permitted.
            if (item.Device != null && item.IdentificationResult.DeviceSecurity.DeviceCreationPermitted)
            {
                IOnlineFolder onlineFolder = GetOnlineRootFolder();
                ProjectManager.Insert(onlineFolder, item.Device);

                return item.Device;
            }

            // ModelInformation does not exist or device creation is not permitted.
            if (item.IdentificationResult != null)
            {
                return ApplicationLogic.AddUnidentifiedDevice(item.IdentificationResult, UnidentificationReason.None);
            }

            return null;
        }
        
        
        /// <summary>
        /// Reuses the first online folder found in the current project. Only when none exists is a
        /// new one created, named from Resources.OnlineDevicesFolder and inserted into the project.
        /// </summary>
        private IOnlineFolder GetOnlineRootFolder()
        {
            IOnlineFolder onlineFolder;
            var onlineFolders = ProjectManager.GetElementsByType<IOnlineFolder>(ProjectManager.CurrentProject, false);
            if (onlineFolders.Count > 0)
            {
                onlineFolder = onlineFolders[0];
            }
            else
            {
                onlineFolder = SystemManager.GetService<Engineering.ProjectManager.Contracts.Services.IObjectFactory>().CreateOnlineFolder(Resources.OnlineDevicesFolder);
                ProjectManager.Insert(ProjectManager.CurrentProject, onlineFolder);
            }
            return onlineFolder;
        }

        #endregion

    }
}
