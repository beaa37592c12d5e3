/*
 * Controller state read or set, flagged when an error occurred.
 */
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    public interface IControllerStateResult
    {
        bool HasError { get; }

        ControllerState Result { get; }
    }
}
