using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.Adapter;
using Microsoft.Practices.Unity;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// Entry point of the engineering system: holds the modules, the services they register and
    /// the registered instances, injects services into objects and hands out tracing.
    /// </summary>
    public static class SystemManager
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<Type, Type> Implementations = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
        private static readonly List<Type> strategyComponentTypes = new List<Type>();
        private static EngineeringModulesContainer modules;

        /// <summary>
        /// The tracing that <see cref="GetTracing"/> hands out; the plain
        /// <see cref="Lanrovel.Engineering.ITracing"/> is the same contract.
        /// </summary>
        public interface ITracing : global::Lanrovel.Engineering.ITracing
        {
        }

        public static bool IsInitialized => modules != null;

        /// <summary>The adapter that writes all trace output; configured before initialization.</summary>
        public static TracingBase CurrentTraceAdapter { get; } = new DefaultTraceAdapter();

        public static FunctionStrategyManager FunctionStrategyManager { get; } = new FunctionStrategyManager();

        /// <summary>The [StrategyComponent] classes registered so far, for the device strategy manager.</summary>
        public static ReadOnlyCollection<Type> StrategyComponentTypes
        {
            get
            {
                lock (SyncRoot)
                {
                    return new ReadOnlyCollection<Type>(strategyComponentTypes);
                }
            }
        }

        /// <summary>
        /// Creates the modules container once; the GUI's invoker, when given, is registered as the
        /// <see cref="ISynchronizeInvoke"/> service.
        /// </summary>
        public static EngineeringModulesContainer Initialize(ISynchronizeInvoke synchronizeInvoke)
        {
            lock (SyncRoot)
            {
                if (synchronizeInvoke != null)
                {
                    RegisterInstance(synchronizeInvoke);
                }

                return modules ?? (modules = new EngineeringModulesContainer());
            }
        }

        /// <summary>Starts the modules added so far: each registers its services.</summary>
        public static void Startup()
        {
            modules.Start();
        }

        public static void RegisterInstance<T>(T instance) where T : class
        {
            lock (SyncRoot)
            {
                Instances[typeof(T)] = instance;
            }
        }

        /// <summary>The service registered for T, or null when there is none.</summary>
        public static T GetService<T>() where T : class
        {
            return (T)Resolve(typeof(T), false);
        }

        /// <summary>Creates the service registered for T now; throws when there is none.</summary>
        public static void ConnectService<T>() where T : class
        {
            Resolve(typeof(T), true);
        }

        /// <summary>
        /// Sets every [Dependency] property of the target to the service of its type; throws
        /// <see cref="ResolutionFailedException"/> when one has no registration.
        /// </summary>
        public static void InjectServices(object target)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (property.CanWrite && property.IsDefined(typeof(DependencyAttribute), true))
                {
                    property.SetValue(target, Resolve(property.PropertyType, true));
                }
            }
        }

        public static void RegisterStrategyComponents(Assembly assembly)
        {
            lock (SyncRoot)
            {
                strategyComponentTypes.AddRange(assembly.GetTypes().Where(type => type.IsDefined(typeof(StrategyComponentAttribute), false)));
            }
        }

        public static ITracing GetTracing(object owner)
        {
            return CurrentTraceAdapter.GetTracing(owner);
        }

        internal static void RegisterImplementation(Type serviceType, Type implementationType)
        {
            lock (SyncRoot)
            {
                Implementations[serviceType] = implementationType;
            }
        }

        private static object Resolve(Type serviceType, bool required)
        {
            lock (SyncRoot)
            {
                if (Instances.TryGetValue(serviceType, out object instance))
                {
                    return instance;
                }

                if (!Implementations.TryGetValue(serviceType, out Type implementationType))
                {
                    if (required)
                    {
                        throw new ResolutionFailedException(serviceType);
                    }

                    return null;
                }

                instance = Instances.Values.FirstOrDefault(existing => existing?.GetType() == implementationType);
                if (instance == null)
                {
                    // Registered before its dependencies are filled, so two services may depend on
                    // each other; dropped again when one of them cannot be resolved.
                    instance = Activator.CreateInstance(implementationType, true);
                    Instances[serviceType] = instance;
                    try
                    {
                        InjectServices(instance);
                    }
                    catch (ResolutionFailedException)
                    {
                        Instances.Remove(serviceType);
                        throw;
                    }

                    (instance as IComponent)?.StartUp();
                }

                Instances[serviceType] = instance;
                return instance;
            }
        }
    }
}
