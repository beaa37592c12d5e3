using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.ApplicationData.Contracts.Services
{
    /// <summary>Opens application data files by their kind.</summary>
    public interface IApplicationDataProvider
    {
        /// <summary>The file with its kind; null where its kind is not known or it cannot be read.</summary>
        IApplicationDataFile DetermineApplicationDataType(string fileName);

        /// <summary>What a backup of the device's application data holds.</summary>
        IDataContentDescription GetDataContentDescription(IDevice device);
    }
}
