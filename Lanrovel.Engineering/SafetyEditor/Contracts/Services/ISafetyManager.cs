using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.SafetyEditor.Contracts.Services
{
    /// <summary>The safety data the project keeps for each device, and its upload from the device.</summary>
    public interface ISafetyManager
    {
        /// <summary>Whether the device has a safety option whose parameters some host application edits.</summary>
        bool HasParameterisedSafetyOption(IDevice device);

        /// <summary>Whether the device has a safety option whose parameters the host application edits.</summary>
        bool HasParameterisedSafetyOption(IDevice device, HostApplication hostApplication);

        /// <summary>Reads the safety data from the device; null when it has none, it fails or it is aborted.</summary>
        ISafetyData UploadSafetyData(IDevice device, CancelationToken cancelationToken);

        byte[] GetSafetyParameterset(IDevice device);

        ulong GetSafetyParametersetCrc(IDevice device);

        void SetSafetyParameterset(IDevice device, byte[] parameterSet, ulong parameterSetCrc);

        byte[] GetDownloadPassword(IDevice device);

        void SetDownloadPassword(IDevice device, byte[] password);

        string GetEditPassword(IDevice device);

        void SetEditPassword(IDevice device, string password);

        /// <summary>The hash value of a safety password, as the download password is kept.</summary>
        byte[] CalculateSafetyPassword(string password);
    }
}
