using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>A device of the project: its type, and the parameter values kept while it is offline.</summary>
    internal sealed class ProjectDevice : IDevice
    {
        public ProjectDevice(string encodedType)
        {
            this.EncodedType = encodedType;
        }

        public string EncodedType { get; }

        /// <summary>The device values written while the device was offline, by parameter.</summary>
        public Dictionary<ParameterId, object> OfflineValues { get; } = new Dictionary<ParameterId, object>();

        public override string ToString()
        {
            return this.EncodedType;
        }
    }
}
