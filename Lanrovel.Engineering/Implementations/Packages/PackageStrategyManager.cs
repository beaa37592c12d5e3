using System;
using System.Collections.Generic;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.Packages
{
    /// <summary>The registered package strategies, by the contract they were registered for.</summary>
    public class PackageStrategyManager : IPackageStrategyManager
    {
        private readonly List<KeyValuePair<Type, object>> strategies = new List<KeyValuePair<Type, object>>();

        public IPackageStrategyManager RegisterStrategy<T>(T strategy)
        {
            this.strategies.Add(new KeyValuePair<Type, object>(typeof(T), strategy));
            return this;
        }
    }
}
