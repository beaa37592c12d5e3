using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Model.Device;
using Lanrovel.Model.Device.Identification;
using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Engineering.ApplicationLogic.Contracts.Services
{
    /// <summary>The operations of the tool on its project that involve several services.</summary>
    public interface IApplicationLogic
    {
        /// <summary>Takes the device from the project and from the devices of the tool.</summary>
        void RemoveDevice(IDevice device);

        /// <summary>Adds the device at the connection to the project as an unidentified device.</summary>
        IProjectElement AddUnidentifiedDevice(IConnection connection, UnidentificationReason reason);

        IProjectElement AddUnidentifiedDevice(IdentificationResult identificationResult, UnidentificationReason reason);
    }
}
