/*
 * Reads and writes one device parameter by index and subindex and turns the expected failures into
 * SoltanoError codes instead of exceptions. A null device means no connection. A
 * KeyNotFoundException from the device means an unknown parameter. Conversion failures mean an
 * invalid cast. Any other exception reaches the caller unchanged.
 */
using System.Globalization;
using Ld2Devices;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Extensions;

namespace Lanrovel.Communication.Ld2.Service.Driver;

/// <summary>
/// Parameter access on a device of the EASY ADS EtherCAT bus.
/// </summary>
public static class AdsDriver
{
    /// <summary>
    /// Reads the parameter as its data type; a missing device or parameter, or a value of another kind, is an error.
    /// </summary>
    public static ReadSingleResult Read(Device? device, DrvParameter parameter)
    {
        if (device == null)
        {
            return new ReadSingleResult(parameter, SoltanoError.NotConnected, SoltanoErrorCategory.DriverError, true);
        }
        try
        {
            // The raw device value is converted to the CLR type of the parameter's data type using
            // the invariant culture, so a string such as "1.5" parses the same way on every
            // machine's locale.
            return new ReadSingleResult(parameter, Convert.ChangeType(device.Read(parameter.Index, parameter.SubIndex), parameter.DataType.ToClrType(), CultureInfo.InvariantCulture), true);
        }
        catch (KeyNotFoundException)
        {
            // An unknown index or subindex is reported as a device error, while a missing device
            // and a failed conversion are reported as driver errors.
            return new ReadSingleResult(parameter, SoltanoError.ParameterNotFound, SoltanoErrorCategory.DeviceError, true);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            return new ReadSingleResult(parameter, SoltanoError.InvalidCast, SoltanoErrorCategory.DriverError, true);
        }
    }

    public static SoltanoError Write(Device? device, DrvParameter parameter, object? value)
    {
        if (device == null)
        {
            return SoltanoError.NotConnected;
        }
        try
        {
            // The value is handed over even when it is null. An ArgumentNullException from the
            // device is then caught below and reported as an invalid cast.
            device.Write(parameter.Index, parameter.SubIndex, value!);
            // Success is only reported when Write returns without throwing.
            return SoltanoError.None;
        }
        catch (KeyNotFoundException)
        {
            return SoltanoError.ParameterNotFound;
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException or ArgumentNullException)
        {
            return SoltanoError.InvalidCast;
        }
    }
}
