/*
 * Builds the start-up registrations for the application's central managers: device strategy
 * registrars, function strategy factories, communication adapters and package install strategies
 * are created here and handed to the manager passed in. Each Register method is virtual and
 * receives its target manager as a parameter. The caller therefore decides when each one runs, and
 * a derived class can override one to replace or extend the set, calling the base method to keep
 * these defaults. The class also exposes the installation directory, which is derived once from
 * the running executable's path and then cached.
 */
using System.IO;
using System.Windows.Forms;
using Engineering.ComponentModel.DeviceStrategies;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.Certificates.Contracts;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8200.Strategies.FunctionExtensions;
using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies;
using Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies;
using Lanrovel.Engineering.Device9300.Strategies.FunctionExtension;
using Lanrovel.Engineering.Device9400.Strategies.DeviceStrategies;
using Lanrovel.Engineering.Device9400.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceC5x0.Strategies.DeviceStrategies;
using Lanrovel.Engineering.DeviceC5x0.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceDrivePlc.Strategies.FunctionExtensions;
using Lanrovel.Engineering.DeviceEcs.Strategies.FunctionExtensions;
using Lanrovel.Engineering.DeviceI400.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceI500.Strategies.DeviceStrategies;
using Lanrovel.Engineering.DeviceI500.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceI700.Strategies.DeviceStrategies;
using Lanrovel.Engineering.DeviceI700.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceI750.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceI900.Strategies.DeviceStrategies;
using Lanrovel.Engineering.DeviceI900.Strategies.FunctionStrategies;
using Lanrovel.Engineering.DeviceStrategies.Strategies;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;
using Lanrovel.Engineering.StrategyLibrary.EASYStarter;
using Lanrovel.PackageStrategy.StrategyLibrary;
using Lanrovel.Adapters.Communication.SOLTANO;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Adapters.Communication.Opc;
using Lanrovel.Adapters.Communication.OpcUa;
using Lanrovel.Engineering.StrategyLibrary;

namespace Lanrovel.Engineering.StartUp
{
    /// <summary>
    /// Abstract, so only a derived start-up class can be instantiated; it declares no abstract
    /// members, so a derivation may add nothing at all.
    /// </summary>
    public abstract class SystemStartUp
    {
        #region Member

        /// <summary>
        /// Wenn nicht gesetzt, dann wird vom Anwendungspfad ausgegangen
        /// </summary>
        private DirectoryInfo applicationDirectory;

        /// <summary>
        /// Ermittelt den Pfad, wo die Anwendungsdateien liegen, die mit dem Setup installiert wurden
        /// </summary>
        public DirectoryInfo ApplicationDirectory
        {
            get
            {
                // The field is null on first access, so the directory is derived here once; every
                // later call returns the same cached DirectoryInfo without looking at the
                // executable path again.
                if (applicationDirectory == null)
                {
                    // Application.ExecutablePath is the full path of the running executable;
                    // wrapping it in FileInfo lets Directory yield its parent folder, e.g. a path
                    // ending in Tools\App.exe gives the Tools folder.
                    var executableFile = new FileInfo(Application.ExecutablePath);

                    applicationDirectory = executableFile.Directory;
                }

                return applicationDirectory;
            }
        }

        #endregion

        #region Registration methods
        
        /// <summary>
        /// Diese Funktion registiert globale DeviceStrategien, welche für alle Solutions gelten
        /// </summary>
        /// <param name="deviceStrategyManager">DeviceStrategy Service</param>
        public virtual void RegisterDeviceStrategies(IDeviceStrategyManager deviceStrategyManager)
        {

            // Nine registrars are passed in one fluent chain, where each AddDeviceStrategies call
            // returns the manager so the next call can follow. Every call creates a fresh
            // registrar instance, so calling this method twice hands the manager a second set of
            // instances; this method itself does no duplicate check.
            deviceStrategyManager.AddDeviceStrategies(new DeviceStrategiesRegistrar8400()) //8400
                .AddDeviceStrategies(new DeviceStrategiesRegistrar9400()) //9400
                .AddDeviceStrategies(new DeviceStrategiesRegistrarC5x0()) // c5x0
                .AddDeviceStrategies(new DeviceStrategiesRegistrarI500())
                .AddDeviceStrategies(new DeviceStrategiesRegistrarI700())
                .AddDeviceStrategies(new DeviceStrategiesRegistrarI900()) //i900
                .AddDeviceStrategies(new DeviceStrategiesRegistrar())
                .AddDeviceStrategies(new DeviceStrategiesRegistrarEasyStarter())
                .AddDeviceStrategies(new DeviceStrategiesRegistrarCommon());

        }

        /// <summary>
        /// Diese Funktion registiert globale FunctionStrategien, welche für alle Solutions gelten
        /// </summary>
        /// <param name="deviceStrategyManager">DeviceStrategy Service</param>
        public virtual void RegisterFunctionStrategies(IDeviceStrategyManager deviceStrategyManager)
        {
            
            // Twelve function strategy factories are added in the same fluent style, one per
            // device family named in the trailing comments, each as a new instance on every call
            // of this method.
            deviceStrategyManager.AddFunctionStrategyFactory(new FunctionStrategyFactory8200())           // 8200
                .AddFunctionStrategyFactory(new FunctionStrategyFactory8400())                           // 8400
                .AddFunctionStrategyFactory(new FunctionStrategyFactory9300())                           // 9300
                .AddFunctionStrategyFactory(new FunctionStrategyFactory9400())                           // 9400
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryC500())                           // c5xx
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryDrivePLC())                       // DrivePLC
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryECS())                            // ECS
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryI400())                           // I400
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryI500())                           // I500
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryI700())                           // I700
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryI750())                           // I750
                .AddFunctionStrategyFactory(new FunctionStrategyFactoryI900());                          // I900
        }
        
        /// <summary>
        /// Kommunikationsadapter registrieren
        /// </summary>
        /// <param name="communicationAdapterPool">Kommunikationsadaptermanager</param>
        public virtual void RegisterCommunicationAdapter(ICommunicationAdapterPool communicationAdapterPool)
        {
            // The four adapters are registered with separate calls rather than a chain, so each
            // Register call stands alone and needs no return value.
            communicationAdapterPool.Register(new CommunicationAdapterOpc());

            // The OPC UA adapter is the only one built with a dependency: the certificates manager
            // is looked up through SystemManager at the moment this method runs, so that service
            // has to be resolvable before communication adapters are registered.
            communicationAdapterPool.Register(new CommunicationAdapterOpcUa(SystemManager.GetService<ICertificatesManager>()));

            communicationAdapterPool.Register(new CommunicationAdapterSoltano());

            communicationAdapterPool.Register(new CommunicationAdapterLd2());
        }

        /// <summary>
        /// Paket Installations-Strategie registrieren
        /// </summary>
        /// <param name="packageStrategyManager">Paketstrategiemanager</param>
        public virtual void RegisterInstallPackageStrategies(IPackageStrategyManager packageStrategyManager)
        {
            // All seventeen strategies are registered with the explicit type argument
            // IInstallPackageStrategy, so the manager receives each one under that interface
            // rather than under its concrete type. RegisterStrategy returns the manager, which
            // keeps the chain going. Adding a new install strategy means appending another call
            // with the same type argument.
            packageStrategyManager
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new Application9400InstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new ApplicationTemplateInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new DeviceDescriptionInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new EncoderDescriptionInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new EngToolEnvInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new ErrorHintsInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new FastProfileInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new FastProjectTemplatesInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new FirmwareInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new LibrariesFileInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new MotorDescriptionInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new MotorWithUserPackageIdInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new OnlineHelpInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new PackagesAttributesInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new ParameterHintsInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new StandardInstallStrategy())
                .RegisterStrategy<PackageManagement.Contracts.Services.Strategies.IInstallPackageStrategy>(new UserDeviceDescriptionPdbStrategy());
        }

        #endregion

    }
}
