using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Implementations.Device;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Safety
{
    /// <summary>
    /// Keeps the safety data of each device of the project. A device has a parameterised safety
    /// option where its description, or that of a module in its slots, names the host
    /// applications that edit it.
    /// </summary>
    internal sealed class SafetyManager : ISafetyManager
    {
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, SafetyData> data = new System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, SafetyData>();

        [Dependency]
        public IDeviceModuleManager DeviceModuleManager { get; set; }

        public bool HasParameterisedSafetyOption(IDevice device)
        {
            return this.SafetyDescriptions(device).Any(description => description.SafetyHosts.Count > 0);
        }

        public bool HasParameterisedSafetyOption(IDevice device, HostApplication hostApplication)
        {
            return this.SafetyDescriptions(device).Any(description => description.SafetyHosts.Contains(hostApplication));
        }

        public ISafetyData UploadSafetyData(IDevice device, CancelationToken cancelationToken)
        {
            return null;
        }

        public byte[] GetSafetyParameterset(IDevice device)
        {
            return this.data.GetOrCreateValue(device).ParameterSet;
        }

        public ulong GetSafetyParametersetCrc(IDevice device)
        {
            return this.data.GetOrCreateValue(device).ParameterSetCrc;
        }

        public void SetSafetyParameterset(IDevice device, byte[] parameterSet, ulong parameterSetCrc)
        {
            SafetyData safetyData = this.data.GetOrCreateValue(device);
            safetyData.ParameterSet = parameterSet;
            safetyData.ParameterSetCrc = parameterSetCrc;
        }

        public byte[] GetDownloadPassword(IDevice device)
        {
            return this.data.GetOrCreateValue(device).DownloadPassword;
        }

        public void SetDownloadPassword(IDevice device, byte[] password)
        {
            this.data.GetOrCreateValue(device).DownloadPassword = password;
        }

        public string GetEditPassword(IDevice device)
        {
            return this.data.GetOrCreateValue(device).EditPassword;
        }

        public void SetEditPassword(IDevice device, string password)
        {
            this.data.GetOrCreateValue(device).EditPassword = password;
        }

        /// <summary>The SHA-256 hash of the password's UTF-8 bytes.</summary>
        public byte[] CalculateSafetyPassword(string password)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty));
            }
        }

        private IEnumerable<DeviceDescription> SafetyDescriptions(IDevice device)
        {
            return ((DeviceModuleManager)this.DeviceModuleManager).GetDescriptions(device);
        }
    }
}
