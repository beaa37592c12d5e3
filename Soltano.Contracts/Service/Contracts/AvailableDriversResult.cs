using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    /// <summary> The ids of the drivers the service has loaded. </summary>
    [Serializable]
    public class AvailableDriversResult : ServerResult
    {
        public AvailableDriversResult(List<string> availableDrivers)
        {
            AvailableDrivers = availableDrivers;
        }

        public AvailableDriversResult(Error error) : base(error) { }

        public List<string> AvailableDrivers { get; } = new List<string>();
    }
}
