using Lanrovel.Engineering.SafetyEditor.Contracts.Model;

namespace Lanrovel.Implementations.Safety
{
    /// <summary>The safety data the project keeps for a device, or that was read from it.</summary>
    internal sealed class SafetyData : ISafetyData
    {
        public byte[] ParameterSet { get; set; }

        public ulong ParameterSetCrc { get; set; }

        public byte[] DownloadPassword { get; set; }

        public string EditPassword { get; set; }
    }
}
