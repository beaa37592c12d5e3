using System;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Contracts.Services
{
    /// <summary>
    /// The user security of drives: login on the device, security status and mode, password
    /// change and its rules, reset to delivery status.
    /// </summary>
    public interface ISecurityService
    {
        bool SecurityVersion1Support { get; }

        /// <summary>The device's security status; null when it cannot be read or is none of the known ones.</summary>
        SecurityStatus? GetCurrentSecurityStatus(IDevice device);

        bool ProvidesSecurityFunctions(IDevice device);

        CheckIfDeviceAuthenticationIsRequiredResult DetermineWhetherDeviceAuthenticationIsRequired(
            IConnection connection, IDeviceDescription deviceDescription, Version onlineSoftwareVersion,
            out Version onlineSecurityVersion);

        /// <summary>Logs in on the device with the connection's credentials.</summary>
        DeviceAuthenticationResult AuthenticateOnTheDevice(IConnection connection);

        /// <summary>Changes the password of the user logged in on the device.</summary>
        IResult ChangePassword(IDevice device, string newPassword);

        IResult ChangeSecurityMode(IDevice device, SecurityStatus securityStatus);

        IResult ResetDeviceToDeliveryStatus(IDevice device);

        /// <summary>Whether the password keeps the password rules; where not, the message tells the rule broken.</summary>
        bool IsValidPassword(string password, string username, out string errorMessage);

        /// <summary>The user logged in on the device's connection; null when there is none.</summary>
        string GetCurrentUsername(IDevice device);
    }
}
