/*
 * Points the LD2 adapter at a local server build and its device file, builds the engineering
 * system, opens the "EASY ADS EtherCAT" channel and creates a device at the address from the first
 * argument or the default. The logbook strategy reports its entries through an event, so Main
 * waits on a ManualResetEventSlim until the handler has printed them, or for up to 30 seconds, and
 * then resets the error on the device's axis. It returns 1 when the channel cannot be opened or no
 * device answers, and 0 otherwise, even if the reset failed or the logbook never arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrovel.AddIn.Device8400;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.FunctionStrategies;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies;
using Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions;
using Lanrovel.Implementations.AddInManagement;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.GciManager;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.Password;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Implementations.Safety;
using Lanrovel.Model.Device;
using Microsoft.Win32;

namespace Drive8400.Example
{
    /// <summary>
    /// Registers the 8400 strategies and the 8400 add-in as the engineering start (029) does, connects to
    /// the 8400 HighLine at the address (default 10.0.0.84.1.1:1) on the LD2 server, which the LD2 adapter
    /// starts with Devices8400.txt, prints its logbook and resets its error.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "10.0.0.84.1.1:1";
            // This runs before InitializeSystem, so the environment variables and the registry
            // value are in place when the LD2 adapter is registered and started.
            StartLd2ServerWith(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Devices8400.txt"));
            InitializeSystem();

            var communication = SystemManager.GetService<ICommunication>();
            // FirstOrDefault gives null when no channel has this name, and the next line checks
            // for that.
            IChannel channel = SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels().FirstOrDefault(found => found.Name == "EASY ADS EtherCAT");
            // The || skips Open on a null channel. These early returns come before the try, so
            // Close is not called for a channel that never opened.
            if (channel == null || communication.Open(channel).HasError)
            {
                Console.WriteLine("The LD2 server cannot be reached.");
                return 1;
            }

            try
            {
                // A null device means nothing answered at the address.
                IDevice device = SystemManager.GetService<IDeviceManager>().CreateDevice(communication.CreateConnection(channel, address).ResultObject);
                if (device == null)
                {
                    Console.WriteLine("No device at " + address);
                    // This return is inside the try, so the finally still closes the channel.
                    return 1;
                }

                Console.WriteLine("Device " + device + " at " + address);
                var logbook = SystemManager.FunctionStrategyManager.GetFunctionStrategy<ILogbookFunctionExtension>(device);
                var ready = new ManualResetEventSlim();
                // The handler is subscribed before ReadLogbookEntries, so an event raised during
                // that call is not missed.
                logbook.LogbookEntriesReady += (sender, e) =>
                {
                    Console.WriteLine(string.Join(" | ", e.Logbook.Columns.Select(column => column.Header)));
                    foreach (var entry in e.Items)
                    {
                        Console.WriteLine(string.Join(" | ", entry.Values));
                    }

                    ready.Set();
                };
                logbook.ReadLogbookEntries();
                // The result of Wait is ignored. After a timeout the program goes on to the reset
                // without any logbook output.
                ready.Wait(TimeSpan.FromSeconds(30));

                var reset = SystemManager.FunctionStrategyManager.GetFunctionStrategy<IResetErrorFunctionStrategy>(device);
                // The axis returned by GetAxis is passed straight to ResetError. Only the printed
                // word differs on failure; the exit code stays 0.
                Console.WriteLine("Reset error: " + (reset.ResetError(device, reset.GetAxis(device)) ? "done" : "failed"));
                return 0;
            }
            finally
            {
                communication.Close(channel);
            }
        }

        /// <summary>The engineering system with the modules the 8400 jobs use, the 8400 strategies and the 8400 add-in.</summary>
        public static void InitializeSystem()
        {
            // Each Add registers a module, and InitializeModules starts them once the whole chain
            // is built.
            SystemManager.Initialize(null)
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2())))
                .Add(new ConnectionManagerModule())
                .Add(new ProjectManagerModule())
                .Add(new DeviceModule(manager => manager.AddDeviceStrategies(new DeviceStrategiesRegistrar8400()).AddFunctionStrategyFactory(new FunctionStrategyFactory8400())))
                .Add(new ParameterModule())
                .Add(new DataTransferModule())
                .Add(new SafetyModule())
                .Add(new PasswordModule())
                .Add(new GciModule())
                .Add(new AddInManagerModule(manager => manager.RegisterAddIn(new Device8400AddIn())))
                .InitializeModules();
        }

        /// <summary>
        /// Names the built LD2 server to the LD2 adapter (in a Mono registry folder beside the program) and
        /// hands the device file to the server the adapter starts.
        /// </summary>
        private static void StartLd2ServerWith(string deviceFile)
        {
            // Five levels up from the output folder is the root under which the LD2 server
            // project's build output is looked for.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            // Mono emulates the registry in files under this path, so the LocalMachine key written
            // below lands beside the program rather than in a shared location.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
            // Variables set here are inherited by any process this one starts, which is how the
            // server the adapter launches gets the device file.
            Environment.SetEnvironmentVariable("Ld2Server__DeviceFile", deviceFile);
            // CreateSubKey opens the key if it exists and creates it otherwise; the using block
            // closes it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lanrovel\Ld2"))
            {
                key.SetValue("ExePath", Path.Combine(root, "Lanrovel.Communication.Ld2.Server", "bin", "Debug", "net10.0", "Ld2.Server"));
            }
        }
    }
}
