using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.FactorySettings.Contracts.Model
{
    /// <summary>The transfer that loads a device's factory settings.</summary>
    public interface IFactorySettingsTransfer : ITransfer
    {
    }
}
