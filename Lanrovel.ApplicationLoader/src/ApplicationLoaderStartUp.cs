/*
 * Boots the loader's engineering system. The constructor sets up tracing in the application
 * directory. InitializeSystem does nothing once SystemManager reports it is initialized; otherwise
 * it registers the module set, initializes the modules and starts SystemManager. It then connects
 * to the module repository server and registers the current process id there. Failures while
 * connecting or registering are only traced and do not stop start-up. Services are injected into
 * this instance last, so injected members are set only after InitializeSystem has run.
 */
using Lanrovel.PackageStrategy.StrategyLibrary;
using System;
using System.ComponentModel;
using Engineering.Implementations.IoLink;

namespace Lanrovel.ApplicationLoader
{
    using System.Diagnostics;
    using Lanrovel.Engineering;
    using Lanrovel.Implementations.ApplicationController;
    using Lanrovel.Implementations.ApplicationData;
    using Lanrovel.Implementations.ApplicationLogic;
    using Lanrovel.Engineering.Certificates.Implementations;
    using Lanrovel.Implementations.Communication;
    using Lanrovel.Implementations.Configuration;
    using Lanrovel.Implementations.ConnectionManager;
    using Lanrovel.Implementations.CurveLC7FileTransfer;
    using Lanrovel.Implementations.DataTransferManager;
    using Lanrovel.Implementations.Device;
    using Lanrovel.Engineering.Device.ControllerPlatform.Implementations;
    using Lanrovel.Implementations.DeviceApplication;
    using Lanrovel.Implementations.DeviceApplicationBuilder;
    using Lanrovel.Engineering.EasyLicense.Implementations;
    using Lanrovel.Implementations.GciManager;
    using Lanrovel.Engineering.GuiSupport.Implementations;
    using Lanrovel.Implementations.HelpManager;
    using Lanrovel.Implementations.LforceFilesTransfer;
    using Lanrovel.Implementations.ModuleRepository;
    using Lanrovel.Implementations.Navigator;
    using Lanrovel.Implementations.Packages;
    using Lanrovel.Implementations.Parameter;
    using Lanrovel.Implementations.ParameterFileManager;
    using Lanrovel.Implementations.ParameterSetTransfer;
    using Lanrovel.Implementations.Password;
    using Lanrovel.Implementations.ProgramBinFileTransfer;
    using Lanrovel.Implementations.ProjectManager;
    using Lanrovel.Implementations.Safety;
    using Lanrovel.Engineering.Security.Implementations;
    using Lanrovel.Engineering.StartUp;
    using Lanrovel.Engineering.PackageManagement.Contracts.Services;
    using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;

    internal class ApplicationLoaderStartUp : SystemStartUp
    {
        /// <summary>
        /// Logger used to record the exceptions that InitializeSystem catches and swallows.
        /// </summary>
        private readonly ITracing tracing;

        public ApplicationLoaderStartUp()
        {
            // The global tracing setup has to run before GetTracing, so this order must be kept.
            Tracing.InitializeTracing(this.ApplicationDirectory);
            this.tracing = SystemManager.GetTracing(this);
        }

        public void InitializeSystem(object app)
        {
            // A call after the system is already initialized returns at once, so modules are not
            // registered again and the process is not registered a second time.
            if (SystemManager.IsInitialized)
            {
                return;
            }

            // Modules must be added, initialized and started before any service below can be
            // connected or looked up.
            InitializeLanrovelEngineeringSystem(app);

            try
            {
                // A failed connection is only traced; the following GetService call may then
                // return null, which is checked.
                SystemManager.ConnectService<IModuleRepositoryServer>();
            }
            catch (Exception e)
            {
                this.tracing.Exception(e);
            }

            IModuleRepositoryServer moduleRepositoryServer = SystemManager.GetService<IModuleRepositoryServer>();
            // Without a repository server the process registration is skipped silently.
            if (moduleRepositoryServer != null)
            {
                try
                {
                    // Passes the operating-system id of this running process to the repository
                    // server.
                    moduleRepositoryServer.RegisterProcess(Process.GetCurrentProcess().Id);
                }
                catch (Exception e)
                {
                    this.tracing.Exception(e);
                }
            }

            // Injection comes last so that it sees every service started above.
            SystemManager.InjectServices(this);
        }

        /// <summary>
        /// Creates the module container, bound to the GUI synchronization object when one is given,
        /// then fills it, initializes the modules and starts the system manager.
        /// </summary>
        private void InitializeLanrovelEngineeringSystem(object app)
        {
            ISynchronizeInvoke guiSynchronizeInvoke = app as ISynchronizeInvoke;
            // The as-cast yields null when app is null or does not implement ISynchronizeInvoke,
            // so a null synchronizer is passed in both cases.
            EngineeringModulesContainer modulesContainer = SystemManager.Initialize(app != null ? guiSynchronizeInvoke : null);

            // Add returns the container, which lets each module be chained onto the previous one.
            modulesContainer.Add(new ApplicationControllerModule())
                            .Add(new ApplicationDataModule())
                            .Add(new ApplicationLogicModule())
                            .Add(new CertificatesModule())
                            .Add(new CommunicationModule(RegisterCommunicationAdapter))
                            .Add(new ConfigurationModule())
                            .Add(new ConnectionManagerModule())
                            .Add(new ControllerPlatformModule())
                            .Add(new CurveLC7FileTransferModule())
                            .Add(new DataTransferModule())
                            .Add(new DeviceModule(deviceStrategyManager =>
                            {
                                // The device module hands over its strategy manager through this
                                // callback, and both device and function strategies are registered
                                // on that same manager.
                                RegisterDeviceStrategies(deviceStrategyManager); 
                                RegisterFunctionStrategies(deviceStrategyManager); 
                            }))
                            .Add(new DeviceApplicationModule())
                            .Add(new DeviceApplicationBuilderModule())
                            .Add(new EasyLicenseModule())
                            .Add(new GciModule())
                            .Add(new GuiSupportModule())
                            .Add(new HelpManagerModule())
                            .Add(new IoLinkModule())
                            .Add(new LforceFilesTransferModule())
                            .Add(new ModuleRepositoryModule())
                            .Add(new NavigatorModule())
                            .Add(new PackagesModule(packageStrategyManager =>
                            {
                                // FirmwareInstallStrategy is the only package install strategy
                                // registered here.
                                packageStrategyManager.RegisterStrategy<IInstallPackageStrategy>(new FirmwareInstallStrategy());
                            }))
                            .Add(new ParameterModule())
                            .Add(new ParameterFileManagerModule())
                            .Add(new ParameterSetTransferModule())
                            .Add(new PasswordModule())
                            .Add(new ProjectManagerModule())
                            .Add(new ProgramBinFileTransferModule())
                            .Add(new SafetyModule())
                            .Add(new SecurityModule());

            // All modules have to be added before InitializeModules, and Startup runs only after
            // they are initialized.
            modulesContainer.InitializeModules();
            SystemManager.Startup();
        }
    }
}
