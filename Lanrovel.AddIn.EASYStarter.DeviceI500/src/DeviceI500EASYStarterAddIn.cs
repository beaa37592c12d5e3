using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Model.Device;
using Lanrovel.Wpf.Integration;
using Lanrovel.AddIn.EASYStarter.DeviceI500.Security;
using Lanrovel.AddIn.EASYStarter.DeviceI500.Extras;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Gui.Common;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.AddIn.EASYStarter.DeviceI500.FunctionExtensions;
using Lanrovel.Engineering.DeviceI500.Strategies;
using Lanrovel.Engineering;

namespace Lanrovel.AddIn.EASYStarter.DeviceI500
{
    /// <summary>
    /// The AddIn object shall only contain functions that are necessary for the registration parts of the add-in system.
    /// </summary>
    public class DeviceI500EASYStarterAddIn : IAddIn
    {
        /// <summary>
        /// Created lazily on first request and then reused, so every later call hands out the same
        /// instance; GetControl identifies the page by comparing references against these fields.
        /// </summary>
        private IAddInControlDescription securityControlDescription;
        private IAddInControlDescription extrasControlDescription;

        /// <summary>
        /// Startup the AddIn
        /// </summary>
        public void StartUpAddIn()
        {
            // Registers the factory that supplies parameter set comparison strategies for i500 and
            // i500 Motec contexts.
            SystemManager.FunctionStrategyManager.RegisterFunctionStrategyFactory(new FunctionStrategyFactory());
        }

        /// <summary>
        /// Shutdown the AddIn
        /// </summary>
        public void ShutDownAddIn()
        {
        }

        /// <summary>
        /// Get the addIn control descriptions. Each context may support several addIn controls.
        /// </summary>
        /// <param name="context">Context to request the addIn control description for. (e.g. ISelectedElement or ITreeElement).</param>
        /// <returns>Returns a list of AddIn description objects. Null means that this context isn't supported by GetAddInControl.</returns>
        public ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context)
        {
            // Only an IDevice that is an i500 gets pages; any other context returns null, which
            // marks the context as unsupported rather than just empty.
            IDevice device = context as IDevice;

            if (device == null || !device.Isi500())
            {
                return null;
            }

            List<IAddInControlDescription> addInControlDescriptions = new List<IAddInControlDescription>();

            IAddInManager addInManager = SystemManager.GetService<IAddInManager>();

            // The security page is offered only when a security service exists and reports
            // security functions for this device.
            ISecurityService securityServiceService = SystemManager.GetService<ISecurityService>();
            if (securityServiceService != null && securityServiceService.ProvidesSecurityFunctions(device))
            {
                if (securityControlDescription == null)
                {
                    // The numbers 20000 and 10000 passed here and for the extras page are the only
                    // values that differ between the two pages besides the name and text.
                    securityControlDescription = addInManager.CreateAddInControlDescription(this, "Lanrovel.i500.Security", CommonResources.TabPageNameSecurity, 20000, null);
                }

                addInControlDescriptions.Add(securityControlDescription);
            }

            IConnectionManager connectionManager = SystemManager.GetService<IConnectionManager>();
            // The extras page appears only while the device is online, so it can be listed on one
            // call and missing on the next as the connection changes.
            if (connectionManager != null && connectionManager.GetConnectionState(device) == ConnectionState.Online)
            {
                if (extrasControlDescription == null)
                {
                    extrasControlDescription = addInManager.CreateAddInControlDescription(this, "Lanrovel.i500.Extras", CommonResources.TabPageNameExtras, 10000, null);
                }

                addInControlDescriptions.Add(extrasControlDescription);
            }

            // When neither page applies, this returns null instead of an empty collection, keeping
            // to the null-means-unsupported rule.
            if (addInControlDescriptions.Count > 0)
            {
                return new ReadOnlyCollection<IAddInControlDescription>(addInControlDescriptions);
            }

            return null;
        }

        /// <summary>
        /// Release the provided AddIn control. Caller guarantees that he will no longer use the control object and allowes
        /// the control's AddIn to release it. This may be done e.g. by caching controls for later reuse or disposing them.
        /// </summary>
        /// <param name="addInControl">AddIn control to release. Must not be used anymore after this call.</param>
        public void ReleaseAddInControl(IAddInControl addInControl)
        {
        }

        /// <summary>
        /// Create and return a new IAddInControl object, or return an already existing control object for the provided AddIn control description.
        /// Control objects will be used in a WpfHost or WindowsFormsHost. Either their Wpf Control or WindowsFormsControl is shown on the GUI.
        /// Non WindowsForms or Wpf user controls are not supported. Therefore you may implement your user control e.g. in WindowsForms,
        /// use ElementHost to embed your WindowsForms dialog within a Wpf user control and return the Wpf user control from this method.
        /// If the returned IAddInControl object already is a WpfHostAddInControl or WpfHostAddInControl, it is returned as is.
        /// Alternatively WindowsFormsHostControl or WindowsFormsHostControl with a parameterless construtor to hide the AddIn control support.
        /// </summary>
        /// <param name="controlDescription">Control description to create an AddIn control for.</param>
        /// <param name="context">Context object for global operations like writing of parameters. Is IDevice for e.g. extras or security AddIn controls.</param>
        /// <returns>Returns AddIn control for the device, or null to inidcate a control like this shall not be shown for this context.</returns>
        public IAddInControl GetControl(IAddInControlDescription controlDescription, object context)
        {
            // Rejects descriptions created for another add-in, since only references from this
            // instance can match the cached fields below.
            if (controlDescription == null || controlDescription.AddIn != this)
            {
                return null;
            }

            IDevice device = context as IDevice;
            // The check runs on the context itself, so a non-device context returns null before
            // device is used.
            if (!context.Isi500())
            {
                return null;
            }

            if (controlDescription == extrasControlDescription)
            {
                // A new view and view model are built on every call; the WPF control is wrapped in
                // a host control, while the security page is a Windows Forms control that
                // implements IAddInControl itself.
                return new WpfHostAddInControl(extrasControlDescription, new ExtrasI500Control() { DataContext = new ExtrasI500ViewModel(device) });
            }

            if (controlDescription == securityControlDescription)
            {
                SecurityControl securityControl = new SecurityControl();
                // The description has to be set through Initialize because the control's
                // constructor takes no arguments.
                securityControl.Initialize(controlDescription, device);
                return securityControl;
            }

            return null;
        }
    }
}
