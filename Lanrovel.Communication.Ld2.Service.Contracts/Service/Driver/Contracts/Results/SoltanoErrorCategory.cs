/*
 * Where an error came from: no error, the driver, or the device.
 */
namespace Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;

public enum SoltanoErrorCategory
{
    None,
    DriverError,
    DeviceError
}
