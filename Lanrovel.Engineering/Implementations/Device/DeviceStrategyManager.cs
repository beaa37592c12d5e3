/*
 * Creates device strategies on request. Registrars are kept in the order they were added.
 * GetStrategy takes the first type any of them offers for the device that fits the requested type,
 * creates it, gives it the device and injects its services. Function-strategy factories are not
 * kept here; they are passed on to the system's function-strategy manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engineering.ComponentModel.DeviceStrategies;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Strategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// Asks the registrars, in the order they were added, for a strategy class of the requested
    /// type and creates it for the device; the function-strategy factories go to
    /// <see cref="SystemManager.FunctionStrategyManager"/>.
    /// </summary>
    internal sealed class DeviceStrategyManager : IDeviceStrategyManager
    {
        private readonly List<IDeviceStrategiesRegistrar> registrars = new List<IDeviceStrategiesRegistrar>();

        public IDeviceStrategyManager AddDeviceStrategies(IDeviceStrategiesRegistrar registrar)
        {
            lock (this.registrars)
            {
                this.registrars.Add(registrar);
            }

            // Returns itself so that registrations can be chained.
            return this;
        }

        public IDeviceStrategyManager AddFunctionStrategyFactory(IFunctionStrategyFactory factory)
        {
            SystemManager.FunctionStrategyManager.RegisterFunctionStrategyFactory(factory);
            return this;
        }

        public T GetStrategy<T>(IDevice device) where T : class
        {
            IDeviceStrategiesRegistrar[] all;
            lock (this.registrars)
            {
                // A copy is taken under the lock, so registrars added meanwhile do not disturb the
                // enumeration and no lock is held while registrars run.
                all = this.registrars.ToArray();
            }

            // The first match in registrar order wins, and each registrar's own order counts
            // within it, so a registrar added earlier shadows a later one that offers a subclass.
            Type strategyType = all.SelectMany(registrar => registrar.GetStrategyTypes(device)).FirstOrDefault(typeof(T).IsAssignableFrom);
            if (strategyType == null)
            {
                return null;
            }

            // The true argument allows a non-public parameterless constructor; a type without one
            // makes CreateInstance throw. Every call makes a new instance.
            var strategy = (T)Activator.CreateInstance(strategyType, true);
            if (strategy is IDeviceStrategy deviceStrategy)
            {
                // The device is set before services are injected into the strategy.
                deviceStrategy.Device = device;
            }

            SystemManager.InjectServices(strategy);
            return strategy;
        }
    }
}
