using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model
{
    /// <summary>Saving a device's parameter set in its memory.</summary>
    public interface ISaveParameterSetTransfer : ITransfer
    {
    }
}
