/*
 * Starts the engineering system once per test process: the LD2 communication adapter and the
 * device, parameter, data transfer and safety modules. It also registers two device strategy
 * registrars. Tests call Start before using SystemManager services, and repeated calls do nothing.
 * A device whose description is of the TESTDRIVE type receives TestStrategy, whose parameter
 * manager is filled in by the container.
 */
using System;
using System.Collections.Generic;
using Engineering.ComponentModel.DeviceStrategies;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Strategies;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Implementations.Safety;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace EngineeringDevice.Tests
{
    /// <summary>The engineering system with the communication (the LD2 adapter) and the device model's modules, started once for all tests.</summary>
    public static class EngineeringSystem
    {
        /// <summary>
        /// Lazy runs this initializer at most once, even when several test classes call Start at
        /// the same time. The bool it returns only marks that the initializer has run.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            SystemManager.Initialize(null)
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2())))
                .Add(new ConnectionManagerModule())
                .Add(new ProjectManagerModule())
                .Add(new DeviceModule(manager => manager.AddDeviceStrategies(new NoStrategies()).AddDeviceStrategies(new TestStrategies())))
                .Add(new ParameterModule())
                .Add(new DataTransferModule())
                .Add(new SafetyModule())
                .InitializeModules();
            return true;
        });

        public static void Start()
        {
            // Reading Value is what triggers the initializer; the discard drops the bool, which
            // carries no information.
            _ = Started.Value;
        }

        public interface ITestStrategy
        {
        }

        private sealed class NoStrategies : IDeviceStrategiesRegistrar
        {
            /// <summary>
            /// Returns the same single type for every device, whatever its description.
            /// </summary>
            public IEnumerable<Type> GetStrategyTypes(IDevice device) => new[] { typeof(object) };
        }

        /// <summary>Serves only devices of the test drive's type.</summary>
        private sealed class TestStrategies : IDeviceStrategiesRegistrar
        {
            /// <summary>
            /// When GetDescription returns null, the ?. turns the comparison into null ==
            /// "TESTDRIVE". That is false, so an undescribed device gets Type.EmptyTypes.
            /// </summary>
            public IEnumerable<Type> GetStrategyTypes(IDevice device) =>
                SystemManager.GetService<IDescriptionManager>().GetDescription(device)?.Identity.EncodedType == "TESTDRIVE" ? new[] { typeof(TestStrategy) } : Type.EmptyTypes;
        }

        internal sealed class TestStrategy : ITestStrategy, IDeviceStrategy
        {
            public IDevice Device { get; set; }

            /// <summary>
            /// Unity's Dependency attribute marks this property to be set by the container when it
            /// builds the strategy.
            /// </summary>
            [Dependency]
            public IParameterManager ParameterManager { get; set; }
        }
    }
}
