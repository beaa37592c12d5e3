/*
 * Fits the LD2 server to the example's build output, then starts the services and runs one step
 * against a drive. Environment variables and the registry key are set before the modules are
 * initialized, so they are in place when the LD2 adapter starts its server. Only after
 * InitializeModules does the program fetch services, open the named channel and create the device.
 * It waits on a reset event, with no timeout, until the step reports NotRunning. It then leaves
 * the step forward so that the step settles its result, and the exit code is 0 only for a
 * successful result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CommissioningSequence.Steps;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Implementations.ApplicationController;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Logging;
using Lanrovel.Model.Device;
using Microsoft.Win32;

namespace CommissioningSequence.Example
{
    /// <summary>
    /// Creates a commissioning sequence for the servo drive at the address (default: the drive of Devices.txt) and
    /// runs the speed controller's initial step for a manual setting of its gain, printing the gain it keeps.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only the first argument is used; any further arguments are ignored.
            string address = args.Length > 0 ? args[0] : "10.0.0.20.1.1:1";
            // The build output folder, from which the registry, the device file and the server
            // path below are all derived.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

            // The LD2 adapter starts the server program that the registry names: the built LD2 server, here in a
            // registry of the example's own, with the example's device file.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(output.FullName, "registry"));
            // Set on this process before any module starts, so a server program launched
            // afterwards inherits it together with MONO_REGISTRY_PATH.
            Environment.SetEnvironmentVariable("Ld2Server__DeviceFile", Path.Combine(output.FullName, "Devices.txt"));
            // CreateSubKey opens the key, or creates it where it is missing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lanrovel\Ld2"))
            {
                // Walks four folders up from the output folder and mirrors its configuration
                // folder. For example, with output <root>/Example/bin/Debug/net10.0 this gives
                // <root>/Lanrovel.Communication.Ld2.Server/bin/Debug/net10.0/Ld2.Server.
                key.SetValue("ExePath", Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "Lanrovel.Communication.Ld2.Server", "bin", output.Parent.Name, "net10.0", "Ld2.Server"));
            }

            // Modules are added first and initialized together. GetService is only called after
            // InitializeModules, and the LD2 adapter is registered in the pool by the
            // communication module's callback.
            SystemManager.Initialize(null)
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2())))
                .Add(new ConnectionManagerModule())
                .Add(new ProjectManagerModule())
                .Add(new DeviceModule(manager => { }))
                .Add(new ParameterModule())
                .Add(new ApplicationControllerModule())
                .InitializeModules();
            var communication = SystemManager.GetService<ICommunication>();
            // First throws where the pool lists no channel of that name, so the program ends
            // before anything is opened.
            IChannel channel = SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels().First(found => found.Name == "EASY ADS EtherCAT");
            // Opened outside the try, so the finally closes only a channel that was opened, and it
            // does so on every return below.
            communication.Open(channel);
            try
            {
                // A null device ends the run with exit code 1 before any sequence is built.
                IDevice device = SystemManager.GetService<IDeviceManager>().CreateDevice(communication.CreateConnection(channel, address).ResultObject);
                if (device == null)
                {
                    Console.WriteLine("No device at " + address);
                    return 1;
                }

                // The Sequence constructor already reads the drive's restore values and optional
                // parameters, so the connection must be open at this point. The motor data are
                // 0.001 kg m², 3000 rpm and 10 Nm.
                var sequence = new Sequence(device)
                {
                    InertiaMotor = 0.001,
                    RatedSpeed = 3000,
                    RatedTorque = 10,
                    Log = new Log(Console.Out),
                };
                var step = new SpeedCtrlInitialStep(sequence) { Method = SpeedCtrlInitialStep.InitializationMethod.ManualSetting };
                using (var stopped = new ManualResetEventSlim())
                {
                    // Subscribed before the step starts, so a status change raised at once is not
                    // missed.
                    step.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(step.StatusAndProgress) && step.StatusAndProgress.Status == Step.Status.NotRunning)
                        {
                            stopped.Set();
                        }
                    };
                    step.StartHiddenParametrizationForManualSetting();
                    // Blocks with no timeout until the handler above sets the event.
                    stopped.Wait();
                }

                // Lets the step settle Result through RefreshResultWhenLeaving before it is
                // printed.
                sequence.Leave(step, Sequence.Navigation.NavigateForward);
                Console.WriteLine("Speed controller gain for the manual setting: {0}", sequence.DrzVpDetermination);
                Console.WriteLine("Step result: {0}", step.Result?.Value);
                // A null Result gives null here, which differs from Successful, so the exit code
                // is 1.
                return step.Result?.Value == ResultValue.Successful ? 0 : 1;
            }
            finally
            {
                communication.Close(channel);
            }
        }
    }
}
