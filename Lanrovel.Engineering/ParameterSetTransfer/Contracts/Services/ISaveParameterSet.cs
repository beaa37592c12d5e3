using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services
{
    /// <summary>Saves the parameter set in a device's memory (the user's or the OEM's).</summary>
    public interface ISaveParameterSet
    {
        /// <summary>Whether saving goes to the OEM's memory rather than the user's.</summary>
        bool IsDataToBeSavedInOEMUser { get; set; }

        bool CanSaveParameterSet(IDevice device);

        ISaveParameterSetTransfer GetSaveParameterSetTransfer(IDevice device);
    }
}
