using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model
{
    /// <summary>The download of parameter set values to a device.</summary>
    public interface IParameterSetDownloadTransfer : ITransfer
    {
    }
}
