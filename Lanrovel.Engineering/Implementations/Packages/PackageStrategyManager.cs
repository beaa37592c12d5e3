/*
 * Collects strategies by type under a lock, so registrations from several threads cannot corrupt
 * the dictionary.
 */
using System;
using System.Collections.Generic;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.Packages
{
    /// <summary>Files each registered strategy under the type it was registered as, in order.</summary>
    internal sealed class PackageStrategyManager : IPackageStrategyManager
    {
        private readonly Dictionary<Type, List<object>> strategies = new Dictionary<Type, List<object>>();

        /// <summary>
        /// Keyed by the type argument, not the object's runtime type; the same strategy registered
        /// twice appears twice. Returns itself so registrations can be chained.
        /// </summary>
        public IPackageStrategyManager RegisterStrategy<T>(T strategy) where T : class
        {
            lock (this.strategies)
            {
                if (!this.strategies.TryGetValue(typeof(T), out List<object> list))
                {
                    this.strategies[typeof(T)] = list = new List<object>();
                }

                list.Add(strategy);
            }

            return this;
        }
    }
}
