/*
 * Keeps each device's safety data in memory and reads it from the device on request. The
 * per-device store is a weak table filled on first access, so every getter and setter works on the
 * same entry for a device. UploadSafetyData reads the files over the device's open connection and
 * returns new data without putting it in the store. Safety options are found from the descriptions
 * that the device module manager gives for the device.
 */
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Implementations.ConnectionManager;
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
        /// <summary>
        /// An entry is made on first access, and the table does not keep it alive once the device
        /// itself is unreachable.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, SafetyData> data = new System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, SafetyData>();

        private const string SafetyFolder = "/NVM/safety/";

        [Dependency]
        public IDeviceModuleManager DeviceModuleManager { get; set; }

        [Dependency]
        public DeviceItems Items { get; set; }

        public bool HasParameterisedSafetyOption(IDevice device)
        {
            // True if any description names at least one host.
            return this.SafetyDescriptions(device).Any(description => description.SafetyHosts.Count > 0);
        }

        public bool HasParameterisedSafetyOption(IDevice device, HostApplication hostApplication)
        {
            return this.SafetyDescriptions(device).Any(description => description.SafetyHosts.Contains(hostApplication));
        }

        /// <summary>
        /// Reads the safety parameter set (SafePar.ssf) and download password (SafePWD.pwd) from the
        /// device's folder /NVM/safety; the CRC is the CRC-32 of the parameter set.
        /// </summary>
        public ISafetyData UploadSafetyData(IDevice device, CancelationToken cancelationToken)
        {
            IConnection connection = this.Items.GetOpenConnection(device);
            IDeviceFileServicesAdapter files = connection?.Channel.CommunicationAdapter.GetDeviceFileServicesAdapter(connection);
            // No open connection, no file adapter or a failed read of the parameter set all give
            // null, and so does an abort.
            IResult<byte[]> parameterSet = files?.ReadFile(connection, SafetyFolder + "SafePar.ssf", null).Result;
            if (parameterSet == null || parameterSet.HasError || cancelationToken.IsAborted)
            {
                return null;
            }

            // A failed password read still gives data, with a null download password; an abort
            // after this read gives null.
            IResult<byte[]> password = files.ReadFile(connection, SafetyFolder + "SafePWD.pwd", null).Result;
            return cancelationToken.IsAborted ? null : new SafetyData
            {
                ParameterSet = parameterSet.ResultObject,
                ParameterSetCrc = Crc32.HashToUInt32(parameterSet.ResultObject),
                DownloadPassword = password.HasError ? null : password.ResultObject,
            };
        }

        public byte[] GetSafetyParameterset(IDevice device)
        {
            // A device never stored gives the values of a newly made entry.
            return this.data.GetOrCreateValue(device).ParameterSet;
        }

        public ulong GetSafetyParametersetCrc(IDevice device)
        {
            return this.data.GetOrCreateValue(device).ParameterSetCrc;
        }

        public void SetSafetyParameterset(IDevice device, byte[] parameterSet, ulong parameterSetCrc)
        {
            SafetyData safetyData = this.data.GetOrCreateValue(device);
            // The CRC is stored as given, not computed from the bytes.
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
                // A null password is hashed as the empty string; the result is always 32 bytes.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty));
            }
        }

        private IEnumerable<DeviceDescription> SafetyDescriptions(IDevice device)
        {
            // Casts to DeviceModuleManager to reach GetDescriptions, so the injected service must
            // be of that class.
            return ((DeviceModuleManager)this.DeviceModuleManager).GetDescriptions(device);
        }
    }
}
