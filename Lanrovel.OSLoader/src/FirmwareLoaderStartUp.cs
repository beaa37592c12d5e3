/*
 * Bootstraps the firmware loader: InitializeSystem sets up tracing, starts the engineering
 * framework with a fixed set of modules, connects to the module repository server, then loads
 * add-in controls and strategy libraries found next to the executable. Communication adapters are
 * supplied through RegisterCommunicationAdapter, which is handed to CommunicationModule as a
 * callback. Both that method and the add-in loader use the tracing field, which InitializeSystem
 * assigns first. Static flags and the shared LogFile are exposed for other classes such as
 * HeadlessServices. InitTracing and SwitchOffTracing adjust the current trace adapter, either from
 * an XML file or by turning every level off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Lanrovel.Adapters.Communication.GDD;
using Lanrovel.Adapters.Communication.GDD.Contracts;
using Lanrovel.Adapters.Communication.SOLTANO;
using Lanrovel.Adapters.Communication.OpcUa;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Adapter;
using Lanrovel.Engineering.StartUp;
using Lanrovel.Engineering.EasyLicense.Implementations;
using Lanrovel.Engineering.GuiSupport;
using Lanrovel.Engineering.GuiSupport.Implementations;
using Lanrovel.Engineering.Certificates.Contracts;
using Lanrovel.Engineering.Certificates.Implementations;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;
using Lanrovel.Engineering.PackageManagement.Contracts.Services.Strategies;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.Configuration;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Firmware;
using Lanrovel.Implementations.ModuleRepository;
using Lanrovel.Implementations.Packages;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.PackageStrategy.StrategyLibrary;
using Lanrovel.OSLoader.Contracts;
using System.Linq;
using Lanrovel.Engineering.PackageManagement.Contracts;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// Class FirmwareLoaderStartUp
    /// </summary>
    internal class FirmwareLoaderStartUp
    {
        /// <summary>
        /// Contains a list of add-in classes.
        /// </summary>
        private static readonly List<IDeveloperControl> addIns = new List<IDeveloperControl>();

        /// <summary>
        /// Property of the tab pages of the loaded add-ins.
        /// </summary>
        public static ICollection<IDeveloperControl> AddIns
        {
            // Wraps the static list in a new read-only view on each call; the view shows add-ins
            // added later too, and because the list is static, every instance and every load call
            // shares and appends to the same list.
            get { return addIns.AsReadOnly(); }
        }

        /// <summary>
        /// Assigned in InitializeSystem before any other step; LoadAddInImplementations and
        /// RegisterCommunicationAdapter call it without a null check, so they rely on
        /// InitializeSystem having reached that assignment.
        /// </summary>
        private ITracing tracing;

        /// <summary>
        /// Shared log that HeadlessServices.InfoCodeCheck writes its rejection lines to; nothing in
        /// this class assigns it.
        /// </summary>
        internal static OldStyleLogFile LogFile;

        internal static bool DisableCodeBasedChecks;

        internal static bool ReReadVersionInBatchMode;

        /// <summary>
        /// don't use IOxA to read Fieldbus values etc.
        /// </summary>
        internal static bool NoCodeAccess;

        /// <summary>
        /// Enables OPC UA support for I950.
        /// </summary>
        internal static bool SupportI950OpcUa;

        private DirectoryInfo applicationDirectory;

        /// <summary>
        /// Directory of application.
        /// </summary>
        public DirectoryInfo ApplicationDirectory
        {
            get
            {
                // Computed once from Application.ExecutablePath and cached, giving the folder that
                // holds the executable; if FileInfo.Directory gives null, the cache stays empty
                // and the lookup is repeated on the next access.
                if (applicationDirectory == null)
                {
                    FileInfo applicationExecutableFile = new FileInfo(Application.ExecutablePath);
                    applicationDirectory = applicationExecutableFile.Directory;
                }

                return applicationDirectory;
            }
        }

        /// <summary>
        /// Initializes the framework system.
        /// </summary>
        /// <param name="app">Application, derived from Application class.</param>
        public void InitializeSystem(object app)
        {
            // Tracing is set up in the application folder before anything else, so the tracing
            // object fetched next is ready for every later step, including
            // RegisterCommunicationAdapter and the add-in loader.
            Tracing.InitializeTracing(ApplicationDirectory);
            tracing = SystemManager.GetTracing(this);

            // Does nothing if the framework is already initialized, so a second InitializeSystem
            // call only repeats the steps below.
            InitializeLanrovelEngineeringSystem(app);

            // A failure to connect the module repository service is only traced; start-up goes on,
            // and if GetService then gives null, process registration is skipped.
            try
            {
                SystemManager.ConnectService<IModuleRepositoryServer>();
            }
            catch (Exception e)
            {
                tracing.Exception(e);
            }

            IModuleRepositoryServer server = SystemManager.GetService<IModuleRepositoryServer>();
            if (server != null)
            {
                try
                {
                    // Registers this process's ID with the repository server; any exception is
                    // traced and ignored.
                    server.RegisterProcess(Process.GetCurrentProcess().Id);
                }
                catch (Exception e)
                {
                    tracing.Exception(e);
                }
            }

            // Fills this instance's service dependencies from SystemManager once the framework
            // modules have been started.
            SystemManager.InjectServices(this);

            // Add-ins come from the FirmwareLoaderAddIns subfolder; a missing subfolder is handled
            // inside LoadAddInImplementations by returning early.
            if (ApplicationDirectory != null)
                LoadAddInImplementations(System.IO.Path.Combine(ApplicationDirectory.FullName, "FirmwareLoaderAddIns"));

            if (ApplicationDirectory != null)
            {
                // Picks files in the application folder whose names contain StrategyLibrary
                // anywhere and end in .dll, both checks ignoring case; for example
                // Package.StrategyLibrary.dll matches, StrategyLibrary.pdb does not. Each match is
                // loaded with Assembly.LoadFile and its strategy components are registered; a
                // failing file is traced and the remaining files are still processed.
                foreach (FileInfo file in Directory.GetFiles(ApplicationDirectory.FullName).Select(filePath => new FileInfo(filePath)).Where(fi => fi.Name.IndexOf("StrategyLibrary", StringComparison.OrdinalIgnoreCase) >= 0 && fi.Name.EndsWith(".DLL", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        SystemManager.RegisterStrategyComponents(Assembly.LoadFile(file.FullName));
                    }
                    catch (Exception e)
                    {
                        tracing.Exception(e);
                    }
                }
            }
        }

        /// <summary>
        /// Register all communication adapter needed by Firmware Loader application general as well as any application. 
        /// </summary>
        /// <param name="communicationAdapterPool">Pool of communication adapters.</param>
        public void RegisterCommunicationAdapter(ICommunicationAdapterPool communicationAdapterPool)
        {
            // Ld2 is registered first and unconditionally; the adapters are passed to the pool in
            // the order written here.
            communicationAdapterPool.Register(new CommunicationAdapterLd2());
            // Passed to CommunicationModule as a callback; the GDD adapter is registered only when
            // the GDrivers directory exists, while OPC UA and SOLTANO are always registered.
            CommunicationAdapterGdd communicationAdapterGdd = new CommunicationAdapterGdd();

            if (ApplicationDirectory != null)
            {
                // GDD drivers are read from the GDDrivers subfolder; when it is missing, the GDD
                // adapter built above is never registered and only a debug line is written, while
                // OPC UA and SOLTANO are still added.
                DirectoryInfo directInterfaceDirectory = new DirectoryInfo(System.IO.Path.Combine(ApplicationDirectory.FullName, "GDDrivers"));
                if (directInterfaceDirectory.Exists)
                {
                    // Materializes the loaded drivers once, so the same list is registered with
                    // the adapter and passed to the debug message.
                    IList<IDriver> driverList = communicationAdapterGdd.LoadDrivers(directInterfaceDirectory.FullName).ToList();
                    communicationAdapterGdd.Register(driverList);

                    communicationAdapterPool.Register(communicationAdapterGdd);

                    tracing.Debug("Communication adapter {0} registered", driverList);
                }
                else
                {
                    tracing.Debug("Direct driver directory is missing");
                }
            }

            // The OPC UA adapter receives the certificates manager from SystemManager; when
            // ApplicationDirectory is null, the whole GDD block is skipped and registration
            // continues here.
            communicationAdapterPool.Register(new CommunicationAdapterOpcUa(SystemManager.GetService<ICertificatesManager>()));

            communicationAdapterPool.Register(new CommunicationAdapterSoltano());
        }

        /// <summary>
        /// Initialize common framework modules of Lanrovel Engineering System.
        /// </summary>
        /// <param name="app">Parent object.</param>
        private void InitializeLanrovelEngineeringSystem(object app)
        {
            // Guards against initializing the framework twice in one process; a second call leaves
            // the existing modules untouched.
            if (SystemManager.IsInitialized == false)
            {
                // When app is null or not an ISynchronizeInvoke, sync is null, so Initialize
                // receives null in both cases.
                ISynchronizeInvoke sync = app as ISynchronizeInvoke;

                EngineeringModulesContainer modules = SystemManager.Initialize(app != null ? sync : null);

                // Modules are added by chaining; CommunicationModule is given
                // RegisterCommunicationAdapter, and PackagesModule a callback that registers
                // FirmwareInstallStrategy as the IInstallPackageStrategy.
                modules.Add(new EasyLicenseModule())
                    .Add(new GuiSupportModule())
                    .Add(new DeviceModule(null))
                    .Add(new CommunicationModule(RegisterCommunicationAdapter))
                    .Add(new ConfigurationModule())
                    .Add(new ConnectionManagerModule())
                    .Add(new ModuleRepositoryModule())
                    .Add(new PackagesModule(packageStrategyManager =>
                        packageStrategyManager.RegisterStrategy<IInstallPackageStrategy>(
                            new FirmwareInstallStrategy())))
                    .Add(new ParameterModule())
                    .Add(new ProjectManagerModule())
                    .Add(new FirmwareModule())
                    .Add(new CertificatesModule());

                // SystemManager.Startup runs once all modules are added and before the modules'
                // own initialization.
                SystemManager.Startup();
                modules.InitializeModules();
            }
        }

        /// <summary>
        /// Scans one folder for add-in assemblies and puts an instance of each concrete class that
        /// implements IDeveloperControl into the static addIns list.
        /// </summary>
        private void LoadAddInImplementations(string addInImplementationsDirectoryPath)
        {
            tracing.EnterMethod(addInImplementationsDirectoryPath);
            // A missing folder returns at once with nothing loaded.
            if (!Directory.Exists(addInImplementationsDirectoryPath))
            {
                return;
            }

            try
            {
                foreach (string filePath in Directory.GetFiles(addInImplementationsDirectoryPath))
                {
                    FileInfo addInAssemblyFile = new FileInfo(filePath);

                    // Names must start with FirmwareLoaderAddIn. including the dot and end in
                    // .dll; for example FirmwareLoaderAddIn.Diagnostics.dll matches, while
                    // FirmwareLoaderAddIns.dll does not because the character after AddIn is not a
                    // dot.
                    if (addInAssemblyFile.Name.ToUpperInvariant().StartsWith("FIRMWARELOADERADDIN.",
                            StringComparison.OrdinalIgnoreCase) &&
                        addInAssemblyFile.Name.ToUpperInvariant().EndsWith(".DLL", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Any exception while loading the file, listing its types or
                            // constructing an add-in is traced, and the next file is tried;
                            // instances already added from that assembly stay in the list.
                            Assembly addInAssembly = Assembly.LoadFrom(addInAssemblyFile.FullName);

                            if (addInAssembly == null)
                            {
                                continue;
                            }

                            foreach (Type type in addInAssembly.GetTypes())
                            {
                                if (type.IsClass && !type.IsAbstract)
                                {
                                    // Yields one instance for a type when IDeveloperControl is
                                    // among all the interfaces it implements, inherited ones
                                    // included; Activator.CreateInstance needs a public
                                    // parameterless constructor, otherwise the exception ends
                                    // processing of that whole assembly.
                                    foreach (IDeveloperControl obj in (from interfaceType in type.GetInterfaces() where interfaceType == typeof(IDeveloperControl) select Activator.CreateInstance(type)).OfType<IDeveloperControl>())
                                    {
                                        addIns.Add(obj);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            tracing.Exception("AddIn loading failed.", e);
                        }
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                // The outer catches cover the folder or its files disappearing between the
                // existence check and enumeration.
                tracing.Exception("No file in AddIn directory.", e);
            }
            catch (DirectoryNotFoundException e)
            {
                tracing.Exception("No AddIn directory.", e);
            }

            tracing.LeaveMethod();
        }

        /// <summary>
        /// Turns off every level of the current trace adapter if it derives from TracingBase, and
        /// for a DefaultTraceAdapter also adds one namespace filter entry; any exception is
        /// swallowed, so the call never fails its caller.
        /// </summary>
        private static void SwitchOffTracing()
        {
            try
            {
                TracingBase tracingImpl = SystemManager.CurrentTraceAdapter as TracingBase;
                if (tracingImpl != null)
                {
                    tracingImpl.IsDebugEnabled = false;
                    tracingImpl.IsWarnEnabled = false;
                    tracingImpl.IsInfoEnabled = false;
                    tracingImpl.IsErrorEnabled = false;
                    tracingImpl.IsFatalEnabled = false;
                    tracingImpl.IsMethodTraceEnabled = false;
                    tracingImpl.IsServiceTraceEnabled = false;
                    DefaultTraceAdapter defaultTracingImpl = SystemManager.CurrentTraceAdapter as DefaultTraceAdapter;
                    if (defaultTracingImpl != null)
                    {
                        defaultTracingImpl.AddNamespaceToFilter("NoValidEntryToPreventTracing");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads trace settings from an XML file whose root may hold these children: Output names a
        /// file for a TextWriterTraceListener, TraceDebug through TraceServices set the matching
        /// levels, and Namespaces lists Namespace entries for the filter. Any failure, a missing
        /// file included, is swallowed.
        /// </summary>
        private static void InitTracing(string filename)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, external entities or DTDs referenced by the file are not
                // fetched.
                document.XmlResolver = null;
                document.Load(filename);

                XmlElement root = document.DocumentElement;
                if (root == null)
                {
                    // Not a valid XML document content
                    return;
                }

                XmlElement output = root["Output"];
                if (output != null)
                {
                    // The listener writes to the named file through File.OpenWrite and is added to
                    // the global Trace listeners, so it receives all Trace output from then on.
                    Trace.Listeners.Add(new TextWriterTraceListener(File.OpenWrite(output.InnerText)));
                }

                TracingBase tracingImpl = SystemManager.CurrentTraceAdapter as TracingBase;
                if (tracingImpl != null)
                {
                    // Each level changes only when its element exists; Boolean.Parse accepts true
                    // or false in any case, for example <TraceDebug>True</TraceDebug>. Other text
                    // throws, which ends the method with the earlier settings kept and the later
                    // ones skipped.
                    output = root["TraceDebug"];
                    if (output != null)
                    {
                        tracingImpl.IsDebugEnabled = Boolean.Parse(output.InnerText);
                    }

                    output = root["TraceWarn"];
                    if (output != null)
                    {
                        tracingImpl.IsWarnEnabled = Boolean.Parse(output.InnerText);
                    }

                    output = root["TraceInfo"];
                    if (output != null)
                    {
                        tracingImpl.IsInfoEnabled = Boolean.Parse(output.InnerText);
                    }

                    output = root["TraceError"];
                    if (output != null)
                    {
                        tracingImpl.IsErrorEnabled = Boolean.Parse(output.InnerText);
                    }

                    output = root["TraceFatal"];
                    if (output != null)
                    {
                        tracingImpl.IsFatalEnabled = Boolean.Parse(output.InnerText);
                    }

                    output = root["TraceMethods"];
                    if (output != null)
                    {
                        tracingImpl.IsMethodTraceEnabled = Boolean.Parse(output.InnerText);
                    }

                    output = root["TraceServices"];
                    if (output != null)
                    {
                        tracingImpl.IsServiceTraceEnabled = Boolean.Parse(output.InnerText);
                    }
                }

                output = root["Namespaces"];
                if (output != null)
                {
                    DefaultTraceAdapter defaultTracingImpl = SystemManager.CurrentTraceAdapter as DefaultTraceAdapter;
                    if (defaultTracingImpl != null)
                    {
                        // GetElementsByTagName searches all descendants of Namespaces, so nested
                        // Namespace elements are added as well; the filter applies only when the
                        // adapter is a DefaultTraceAdapter.
                        foreach (XmlElement element in output.GetElementsByTagName("Namespace"))
                        {
                            defaultTracingImpl.AddNamespaceToFilter(element.InnerText);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //don't know such a file name
            }
        }
    }
}
