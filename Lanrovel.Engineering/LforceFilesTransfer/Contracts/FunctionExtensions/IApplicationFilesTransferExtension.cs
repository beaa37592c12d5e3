using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.FunctionExtensions
{
    /// <summary>How a device family handles the transfer of application files.</summary>
    public interface IApplicationFilesTransferExtension : IFunctionStrategy
    {
        /// <summary>Whether the device's Profinet name is to be checked after a download.</summary>
        bool ProfinetNameCheckRequired { get; }
    }
}
