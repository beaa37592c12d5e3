namespace Lanrovel.Engineering.SafetyEditor.Contracts.Model
{
    /// <summary>The safety data of a device: its safety parameter set and download password.</summary>
    public interface ISafetyData
    {
        byte[] ParameterSet { get; }

        ulong ParameterSetCrc { get; }

        byte[] DownloadPassword { get; }
    }
}
