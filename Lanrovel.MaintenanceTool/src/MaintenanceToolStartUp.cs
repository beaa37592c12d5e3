/*
 * Builds and starts the engineering system for the maintenance tool. InitializeSystem returns at
 * once if the system manager is already initialized. Otherwise it adds a fixed set of engineering
 * modules to a container, starts the system manager and initializes the modules. It then connects
 * to a module repository server, registers the current process with it and injects services into
 * this object. Several modules receive callbacks into this class, through which device strategies,
 * communication adapters, add-ins and install-package strategies get registered. Failures when
 * connecting the repository, registering the process or creating the simulation adapter are
 * traced, and startup continues.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.SliceIo.StrategyLibrary;
using Lanrovel.Engineering.Communication.Contracts.Services;
using System.IO;
using Lanrovel.Adapters.Communication.Simulation;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>
    /// Inherits ApplicationDirectory, RegisterFunctionStrategies and
    /// RegisterInstallPackageStrategies from the engineering start-up base class and uses all
    /// three.
    /// </summary>
    class MaintenanceToolStartUp : Engineering.StartUp.SystemStartUp
    {
        #region Fields

        /// <summary>
        /// Obtained once in the constructor and used by all three catch blocks below to record
        /// exceptions.
        /// </summary>
        private readonly ITracing tracing;

        #endregion Fields

        #region Constructors

        public MaintenanceToolStartUp()
        {
            // Tracing is initialized for the application directory before the system manager is
            // asked for this object's tracing instance.
            Engineering.StartUp.Tracing.InitializeTracing(ApplicationDirectory);
            this.tracing = SystemManager.GetTracing(this);
        }

        #endregion Constructors

        #region Methods

        public void InitializeSystem(object app)
        {
            // Repeated calls do nothing once the system manager reports it is initialized. Neither
            // the module setup nor the repository registration runs a second time.
            if (SystemManager.IsInitialized)
            {
                return;
            }

            // Module setup, including SystemManager.Startup, runs before the repository connection
            // and service injection below.
            this.InitializeLanrovelEngineeringSystem(app);

            IModuleRepositoryServer moduleRepositoryService = null;

            // A failed connection is only traced. The lookup below still runs, and its null check
            // covers the case where no service is returned.
            try
            {
                SystemManager.ConnectService<IModuleRepositoryServer>();
            }
            catch (Exception ex)
            {
                this.tracing.Exception(ex);
            }

            moduleRepositoryService = SystemManager.GetService<IModuleRepositoryServer>();

            if (moduleRepositoryService != null)
            {
                try
                {
                    // Registers the operating-system ID of this process with the repository
                    // server. An exception is traced and does not stop startup.
                    moduleRepositoryService.RegisterProcess(System.Diagnostics.Process.GetCurrentProcess().Id);
                }
                catch (Exception exModuleRepository)
                {
                    tracing.Exception(exModuleRepository);
                }
            }

            // Runs last: after every module is initialized and the repository step has finished,
            // whether or not that step succeeded.
            SystemManager.InjectServices(this);
        }

        public override void RegisterDeviceStrategies(IDeviceStrategyManager deviceStrategyManager)
        {
            // Base strategies are registered first. The Slice IO and manual-device-control
            // registrars are then appended through the fluent chain on the same manager.
            base.RegisterDeviceStrategies(deviceStrategyManager);

            deviceStrategyManager
                .AddDeviceStrategies(new DeviceStrategiesRegistrarSliceIo())
                .AddDeviceStrategies(new Engineering.ManualDeviceControl.StrategyLibrary.DeviceStrategiesRegistrarMdc());
        }

        public override void RegisterCommunicationAdapter(ICommunicationAdapterPool communicationAdapterPool)
        {
            base.RegisterCommunicationAdapter(communicationAdapterPool);
            // The simulation adapter is optional. It is registered only when a folder named
            // Simulation exists directly under the application directory, and that folder becomes
            // its configuration directory. Adapters registered by the base call above stay in the
            // pool even if this part fails.
            DirectoryInfo simulationDirectory = new DirectoryInfo(Path.Combine(ApplicationDirectory.FullName, "Simulation"));

            if (simulationDirectory.Exists)
            {
                try
                {
                    var adapter = new CommunicationAdapterSimulation();
                    // ConfigDirectory is assigned before Register, so the adapter enters the pool
                    // already pointing at the Simulation folder. Any exception from construction
                    // or registration is traced and swallowed.
                    adapter.ConfigDirectory = simulationDirectory;
                    communicationAdapterPool.Register(adapter);
                }
                catch (Exception ex)
                {
                    this.tracing.Exception(ex);
                }
            }
        }

        private void InitializeLanrovelEngineeringSystem(object app)
        {
            // The as cast yields null both when app is null and when it does not implement
            // ISynchronizeInvoke. The conditional below therefore passes null in both cases and
            // passes app through only when it implements the interface.
            ISynchronizeInvoke syncInvoke = app as ISynchronizeInvoke;
            EngineeringModulesContainer container = SystemManager.Initialize(app != null ? syncInvoke : null);
            // Modules are added in this fixed order before any of them is initialized. Four take
            // delegates back into this object: add-in registration, communication adapter
            // registration, device and function strategy registration, and install-package
            // strategy registration. This class never invokes those delegates itself.
            container
                .Add(new Implementations.Action.ActionModule())
                .Add(new Implementations.AddInManagement.AddInManagerModule(RegisterAddIns))
                .Add(new Implementations.ApplicationController.ApplicationControllerModule())
                .Add(new Implementations.ApplicationData.ApplicationDataModule())
                .Add(new Implementations.ApplicationLogic.ApplicationLogicModule())
                .Add(new Engineering.Certificates.Implementations.CertificatesModule())
                .Add(new Implementations.Communication.CommunicationModule(this.RegisterCommunicationAdapter))
                .Add(new Implementations.Configuration.ConfigurationModule())
                .Add(new Implementations.ConnectionManager.ConnectionManagerModule())
                .Add(new Engineering.Device.ControllerPlatform.Implementations.ControllerPlatformModule())
                .Add(new Implementations.CurveLC7FileTransfer.CurveLC7FileTransferModule())
                .Add(new Implementations.DataTransferManager.DataTransferModule())
                .Add(new Implementations.Device.DeviceModule(deviceStrategyManager =>
                {
                    // Device strategies, meaning the base ones plus Slice IO and manual device
                    // control, are added before function strategies. Both go into the same manager
                    // supplied by the device module.
                    this.RegisterDeviceStrategies(deviceStrategyManager);
                    this.RegisterFunctionStrategies(deviceStrategyManager);
                }))
                .Add(new Implementations.DeviceApplication.DeviceApplicationModule())
                .Add(new Implementations.DeviceApplicationBuilder.DeviceApplicationBuilderModule())
                .Add(new Implementations.DialogsService.DialogsServiceModule())
                .Add(new DriveCommissioningData.Implementations.DriveCommissioningModule())
                .Add(new Engineering.EasyLicense.Implementations.EasyLicenseModule())
                .Add(new Implementations.Encoder.EncoderModule())
                .Add(new Implementations.ErrorTexts.ErrorTextsModule())
                .Add(new Implementations.ErrorTextsExportManager.ErrorTextExportModule())
                .Add(new Implementations.Firmware.FirmwareModule())
                .Add(new Implementations.GciManager.GciModule())
                .Add(new Engineering.GuiSupport.Implementations.GuiSupportModule())
                .Add(new Implementations.HelpManager.HelpManagerModule())
                .Add(new Implementations.HelpManager.ErrorHints.HelpManagerErrorHintsModule())
                .Add(new Implementations.HelpManager.ParameterHints.HelpManagerParameterHintsModule())
                .Add(new Implementations.HelpManager.Utilities.HelpManagerUtilitiesModule())
                .Add(new global::Engineering.Implementations.IoLink.IoLinkModule())
                .Add(new Implementations.LflManagement.LflManagementModule())
                .Add(new Implementations.LforceFilesTransfer.LforceFilesTransferModule())
                .Add(new Engineering.ManualDeviceControl.Main.Implementations.Engine.ManualControlModule())
                .Add(new Implementations.ModuleRepository.ModuleRepositoryModule())
                .Add(new Implementations.MonitorWindowManager.MonitorWindowModule())
                .Add(new Implementations.Motor.MotorModule())
                .Add(new Implementations.Navigator.NavigatorModule())
                .Add(new Implementations.Notification.NotificationModule())
                .Add(new Implementations.PackageBuilder.PackageBuilderModule())
                .Add(new Implementations.Packages.PackagesModule(this.RegisterInstallPackageStrategies))
                .Add(new Implementations.Parameter.ParameterModule())
                .Add(new Implementations.ParameterFileManager.ParameterFileManagerModule())
                .Add(new Implementations.ParameterGuiManager.ParameterGuiManagerModule())
                .Add(new Implementations.ParameterMenu.ParameterMenuModule())
                .Add(new Implementations.ParameterSetTransfer.ParameterSetTransferModule())
                .Add(new Implementations.ParameterStateManager.ParameterStateManagerModule())
                .Add(new Implementations.Password.PasswordModule())
                .Add(new Implementations.ProjectManager.ProjectManagerModule())
                .Add(new Implementations.ProgramBinFileTransfer.ProgramBinFileTransferModule())
                .Add(new Implementations.Safety.SafetyModule())
                .Add(new Implementations.SafetyEditorController.SafetyEditorControllerModule())
                .Add(new Implementations.ServiceDataUpload.ServiceDataUploadModule())
                .Add(new Implementations.SliceIO.SliceIOModule())
                .Add(new Implementations.SliceIO.SliceIOGuiModule())
                .Add(new Implementations.TCI.TCIModule())
                .Add(new Implementations.UserMenu.UserMenuModule())
                .Add(new Implementations.WpfDialogService.WpfDialogServiceModule())
                .Add(new Implementations.WriteAccessProtection.WriteAccessProtectionModule())
                .Add(new Engineering.Security.Implementations.SecurityModule());
            // The system manager starts only after the whole module list is built, and
            // InitializeModules follows it. The repository lookup in InitializeSystem comes after
            // both.
            SystemManager.Startup();
            container.InitializeModules();
        }

        /// <summary>
        /// Static because it uses no instance state. It is handed to the add-in manager module as a
        /// delegate and registers add-ins one call per instance, in the order listed.
        /// </summary>
        private static void RegisterAddIns(IAddInManager addInManager)
        {
            // Each RegisterAddIn call returns the manager, so the whole list is a single chain.
            // The inline comments group the add-ins by area.
            addInManager
               // Datalogger
               .RegisterAddIn(new AddIn.Trend.DataloggerAddIn())

               // Device
               .RegisterAddIn(new AddIn.Device8200.Device8200AddIn())
               .RegisterAddIn(new AddIn.Device8400.Device8400AddIn())
               .RegisterAddIn(new AddIn.Device9300.Device9300AddIn())
               .RegisterAddIn(new AddIn.Device9400.Device9400AddIn())
               .RegisterAddIn(new AddIn.Devicec500.Devicec500AddIn())
               .RegisterAddIn(new AddIn.Devicec500.MotionSettings.MotionSettingsIpcAddIn())
               .RegisterAddIn(new AddIn.DeviceDrivePLC.DeviceDrivePLCAddIn())
               .RegisterAddIn(new AddIn.DeviceECS.DeviceECSAddIn())
               .RegisterAddIn(new AddIn.Devicei400.Devicei400AddIn())
               .RegisterAddIn(new AddIn.EASYStarter.DeviceI500.DeviceI500EASYStarterAddIn())
               .RegisterAddIn(new AddIn.Devicei500.Devicei500AddIn())
               .RegisterAddIn(new AddIn.EASYStarter.DeviceI700.DeviceI700EASYStarterAddIn())
               .RegisterAddIn(new AddIn.DeviceI700.Devicei700AddIn())
               .RegisterAddIn(new AddIn.I700ControllerSettings.ControllerSettingsAddIn())
               .RegisterAddIn(new AddIn.I700MotorCommissioning.MotorCommissioningAddIn())
               .RegisterAddIn(new AddIn.EASYStarter.DeviceI750.DeviceI750EASYStarterAddIn())
               .RegisterAddIn(new AddIn.DeviceI750.DeviceI750AddIn())
               .RegisterAddIn(new AddIn.EASYStarter.DeviceI900.DeviceI900EASYStarterAddIn())
               .RegisterAddIn(new AddIn.DeviceI900.DeviceI900AddIn())
               .RegisterAddIn(new AddIn.EASYStarter.DeviceIPC.DeviceIPCEASYStarterAddIn())
               .RegisterAddIn(new AddIn.DeviceIPC.DeviceIPCAddIn())
               .RegisterAddIn(new AddIn.DeviceIPC.MotionSettings.MotionSettingsIpcAddIn())
               .RegisterAddIn(new AddIn.DeviceSafetyController.SafetyControllerAddIn())
               .RegisterAddIn(new AddIn.DeviceSMV.DeviceSMVAddIn())
               .RegisterAddIn(new AddIn.DeviceSMV.DeviceSMVAddIn())

               // GlobalMonitorView
               .RegisterAddIn(new AddIn.GlobalMonitorView.GlobalMonitorViewAddIn())

               // Information
               .RegisterAddIn(new AddIn.Information.InformationPageAddIn())

               // Load Identification
               .RegisterAddIn(new LoadIdentificationAddIn.AddIn.LoadIdentificationAddIn())

               // Oscilloscope
               .RegisterAddIn(new Lanrovel.AddIn.Oscilloscope2.OscilloscopeAddIn())

               // ParameterList
               .RegisterAddIn(new AddIn.ParameterList.ParameterListAddIn())

               // Property Pages
               .RegisterAddIn(new AddIn.PropertyPages.PropertyPagesAddIn())

               // Remote Maintenance
               .RegisterAddIn(new AddIn.RemoteMaintenance.InformationRemoteMaintenanceAddIn())

               // Safety Editor
               .RegisterAddIn(new AddIn.SafetyEditor.SafetyEditorAddIn())

               // Slice IO
               .RegisterAddIn(new AddIn.SliceIO.SliceIODiagnosticsAddIn())
               .RegisterAddIn(new AddIn.SliceIO.DeviceView.SliceIODeviceViewAddIn())
               .RegisterAddIn(new AddIn.SliceIO.ModuleView.SliceIOModuleViewAddIn())

               // UserMenu
               .RegisterAddIn(new AddIn.UserMenu.UserMenuAddIn())

               // WebBrowser
               .RegisterAddIn(new AddIn.WebBrowser.WebBrowserAddIn());
        }
        #endregion Methods
    }
}
