/*
 * Checks the start-up base class against real modules. The first test starts an LD2 server, lets
 * the start-up's registration methods fill the communication pool, device manager and packages
 * manager, and connects a device through them. The second writes a trace configuration,
 * initializes tracing from its folder, and checks which levels reach the log. It then removes the
 * configuration and checks that every level is switched off. ToolStartUp exists only to
 * instantiate the base class.
 */
using System.Diagnostics;
using System.IO;
using EngineeringDevice.Tests;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Adapter;
using Lanrovel.Engineering.Certificates.Implementations;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Strategies;
using Lanrovel.Engineering.StartUp;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Packages;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Model.Device;
using Xunit;

namespace EngineeringStartUp.Tests
{
    /// <summary>Job 7 of the start-up: its registrations with the real pool and managers, and its tracing set-up.</summary>
    public class StartUpTests
    {
        [Fact]
        public void TheRegistrationMethodsRunWithTheRealPoolAndManagers()
        {
            // The server is started before SystemManager is initialized, so the registry entry and
            // gRPC address are already set when the adapter is registered.
            using (var devices = new Ld2Device("device 10.0.0.9.1.1:1\nparam 0x1008 0 String TESTDRIVE\n"))
            {
                // The empty subclass gives access to SystemStartUp's registration methods without
                // changing any of them.
                var startUp = new ToolStartUp();

                // As the tools' start-ups add them: the certificates before the adapters that take them.
                SystemManager.Initialize(null)
                    .Add(new CertificatesModule())
                    .Add(new CommunicationModule(startUp.RegisterCommunicationAdapter))
                    .Add(new ConnectionManagerModule())
                    .Add(new ProjectManagerModule())
                    .Add(new DeviceModule(manager =>
                    {
                        // Device and function strategies are registered on the same manager, in
                        // this order.
                        startUp.RegisterDeviceStrategies(manager);
                        startUp.RegisterFunctionStrategies(manager);
                    }))
                    .Add(new PackagesModule(startUp.RegisterInstallPackageStrategies))
                    .InitializeModules();

                // The device is reached through the LD2 adapter the start-up registered, and its
                // first strategy comes from the EASY Starter registrar.
                IDevice device = devices.Connect("10.0.0.9.1.1:1");
                Assert.NotNull(device);
                // When no strategy is found, ?. yields a null name and the assertion fails.
                Assert.Equal("LforceFilesDownloadPlc", SystemManager.GetService<IDeviceStrategyManager>().GetStrategy<IDeviceStrategy>(device)?.GetType().Name);
            }
        }

        [Fact]
        public void TracingFollowsTraceConfigAndIsSwitchedOffWithoutOne()
        {
            // The GUID makes the folder unique to this run.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "StartUpTracing" + System.Guid.NewGuid().ToString("N")));
            string log = Path.Combine(folder.FullName, "trace.log");
            // Debug is on and Info off, only for this test class's namespace, with output going to
            // trace.log in the same folder.
            File.WriteAllText(Path.Combine(folder.FullName, "TraceConfig.xml"),
                "<TraceConfig><Output>" + log + "</Output><TraceDebug>true</TraceDebug><TraceInfo>false</TraceInfo>" +
                "<Namespaces><Namespace>EngineeringStartUp.Tests</Namespace></Namespaces></TraceConfig>");
            // The adapter is taken before initialization. The assertions later read the same
            // object, so InitializeTracing must change it in place.
            var adapter = (TracingBase)SystemManager.CurrentTraceAdapter;

            Tracing.InitializeTracing(folder);
            SystemManager.GetTracing(this).Debug("traced");
            // Info is disabled by the configuration, so this message must not reach the file.
            SystemManager.GetTracing(this).Info("not traced");
            // The output file stays open in its listener: take it out to read the file.
            TraceListener listener = Trace.Listeners[Trace.Listeners.Count - 1];
            Trace.Listeners.Remove(listener);
            listener.Close();

            Assert.True(adapter.IsDebugEnabled);
            Assert.False(adapter.IsInfoEnabled);
            string text = File.ReadAllText(log);
            Assert.Contains("traced", text);
            Assert.DoesNotContain("not traced", text);

            File.Delete(Path.Combine(folder.FullName, "TraceConfig.xml"));
            // With no TraceConfig.xml in the folder, initialization turns every level off, as the
            // assertion below checks.
            Tracing.InitializeTracing(folder);

            Assert.False(adapter.IsDebugEnabled || adapter.IsWarnEnabled || adapter.IsInfoEnabled || adapter.IsErrorEnabled ||
                adapter.IsFatalEnabled || adapter.IsMethodTraceEnabled || adapter.IsServiceTraceEnabled);
        }

        private sealed class ToolStartUp : SystemStartUp
        {
        }
    }
}
