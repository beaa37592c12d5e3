/*
 * Exercises the static SystemManager and the trace adapter. The tests check that modules register
 * their services before they are initialized, that [Dependency] properties are injected, that an
 * unregistered service gives null from GetService but an exception from injection, and how the
 * namespace filter of DefaultTraceAdapter works, captured through a private trace listener. The
 * nested interfaces and classes are the small services these checks register and resolve.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Adapter;
using Microsoft.Practices.Unity;
using Xunit;

namespace Engineering.Tests
{
    /// <summary>The rules of the engineering framework core that the programs start on.</summary>
    public class FrameworkTests
    {
        public interface IClock
        {
        }

        public interface IAlarm
        {
            IClock Clock { get; }
        }

        public interface IUnregistered
        {
        }

        [Fact]
        public void ModulesRegisterTheirServicesBeforeTheyAreInitialized()
        {
            var module = new AlarmModule();

            // Initialize, Add and InitializeModules are chained in this order; the module's
            // AddServices runs before its Initialize, so the alarm can already be resolved there.
            SystemManager.Initialize(null).Add(module).InitializeModules();

            Assert.True(SystemManager.IsInitialized);
            // The alarm seen during Initialize is the same instance GetService hands out later,
            // with its Clock injected and StartUp run exactly once.
            var alarm = (Alarm)module.AlarmSeenInInitialize;
            Assert.Same(alarm, SystemManager.GetService<IAlarm>());
            Assert.Same(SystemManager.GetService<IClock>(), alarm.Clock);
            Assert.Equal(1, alarm.StartUpCount);
        }

        [Fact]
        public void AMissingDependencyFailsInjectionButGetServiceGivesNull()
        {
            // GetService answers null for a type that was never registered, while InjectServices
            // and ConnectService throw Unity's ResolutionFailedException.
            Assert.Null(SystemManager.GetService<IUnregistered>());
            Assert.Throws<ResolutionFailedException>(() => SystemManager.InjectServices(new NeedsUnregistered()));
            Assert.Throws<ResolutionFailedException>(() => SystemManager.ConnectService<IUnregistered>());
        }

        [Fact]
        public void TheNamespaceFilterLetsOnlyItsEntriesThrough()
        {
            var adapter = new DefaultTraceAdapter { IsDebugEnabled = true };
            var lines = new List<string>();
            var listener = new Listener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                // Before any namespace is filtered, debug output passes with a [Debug] prefix.
                adapter.GetTracing(this).Debug("first {0}", 1);
                // Once LD2 is in the filter, plain Debug output is dropped, and only WriteIf for
                // LD2 gets through, with an [LD2] prefix.
                adapter.AddNamespaceToFilter("LD2");
                adapter.GetTracing(this).Debug("second");
                adapter.GetTracing(this).WriteIf("LD2", "third");
            }
            finally
            {
                // Removed in finally, so the process-wide Trace.Listeners collection does not keep
                // feeding this list.
                Trace.Listeners.Remove(listener);
            }

            Assert.Equal(new[] { "[Debug] Engineering.Tests.FrameworkTests: first 1", "[LD2] Engineering.Tests.FrameworkTests: third" }, lines);
        }

        private class Listener : TraceListener
        {
            private readonly List<string> lines;

            public Listener(List<string> lines) => this.lines = lines;

            public override void Write(string message)
            {
            }

            /// <summary>
            /// Keeps only the lines that name this class, since other trace output in the process
            /// reaches the listener too; Write output is dropped, and the expected entries arrive
            /// through WriteLine.
            /// </summary>
            public override void WriteLine(string message)
            {
                if (message.Contains("Engineering.Tests.FrameworkTests"))
                {
                    this.lines.Add(message);
                }
            }
        }

        private class NeedsUnregistered
        {
            [Dependency]
            public IUnregistered Unregistered { get; set; }
        }

        private class Clock : IClock
        {
        }

        /// <summary>
        /// Marked as a component whose StartUp the framework calls, and the test counts those
        /// calls.
        /// </summary>
        [Component]
        private class Alarm : IAlarm, IComponent
        {
            [Dependency]
            public IClock Clock { get; set; }

            public int StartUpCount { get; private set; }

            public void StartUp() => this.StartUpCount++;
        }

        private class AlarmModule : IEngineeringModule
        {
            public IAlarm AlarmSeenInInitialize { get; private set; }

            public void AddServices(EngineeringServicesContainer services)
            {
                // Each chained registration maps an interface to its implementation.
                services.Add<IClock, Clock>().Add<IAlarm, Alarm>();
            }

            public void Initialize()
            {
                this.AlarmSeenInInitialize = SystemManager.GetService<IAlarm>();
            }
        }
    }
}
