/*
 * Implements ISecurityService. It decides whether a connection needs a device login and performs
 * that login by writing credentials and polling a status. It also checks passwords against local
 * rules and hands password change, security-mode change and factory reset to command classes
 * created per call with the device and the parameter manager. Collaborators come from dependency
 * injection: each property getter calls SystemManager.InjectServices while its field is null, and
 * StartUp injects again and fetches tracing. Because SecurityVersion1Support is fixed to false,
 * ProvidesSecurityFunctions returns false, and the authentication check returns NotRequired for
 * any non-null connection before it touches the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services.Identification;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations.Properties;
using Lanrovel.Model.Device;
using Lanrovel.Model.Device.Identification;
using Lanrovel.Model.ProjectManager;
using Microsoft.Practices.Unity;

namespace Lanrovel.Engineering.Security.Implementations
{
    [Component]
    public class SecurityService : ISecurityService, IComponent
    {
        /// <summary>
        /// State of the login poll: Running keeps AuthenticateOnTheDevice polling, and each other
        /// value ends the loop.
        /// </summary>
        private enum LogInStatus
        {
            Running,
            Success,
            CredentialsInvalid,
            Blocked
        }

        /// <summary>
        /// Addresses used for online access: the security version string, the object that takes the
        /// login command, and two status subindexes on that same index.
        /// </summary>
        private static readonly IndexId indexIdSecurityVersion = new IndexId(0x2000, 32);
        private static readonly IndexId indexIdAuthenticationObject = new IndexId(0x5905, 1);
        private static readonly IndexId indexIdStatusUserManagementCommand = new IndexId(0x5905, 2);
        private static readonly IndexId indexIdStatusActiveUserRights = new IndexId(0x5905, 3);

        private const string SecurityVersion1 = "SecurityVersion1";

        /// <summary>
        /// Only encoded types starting with one of these prefixes pass
        /// DeviceTypeCouldSupportSecurity; the match uses string.StartsWith, which is
        /// case-sensitive.
        /// </summary>
        private static readonly List<string> EncodedTypePrefixesOfDevicesWithSecurity = new List<string>
        {
            "IOFW67",
            "IOFW68"
        };

        private ICommunication communication;
        private ILxdDescriptionManager lxdDescriptionManager;
        private IConnectionManager connectionManager;
        private ITracing tracing;
        private IOnlineIdentification onlineIdentification;
        private IParameterManager parameterManager;

        /// <summary>
        /// Each getter injects lazily, so the first read of any null dependency triggers a full
        /// InjectServices on this instance; a setter can supply a value beforehand and skip that
        /// step.
        /// </summary>
        [Dependency]
        public IOnlineIdentification OnlineIdentification
        {
            get
            {
                if (onlineIdentification == null)
                {
                    SystemManager.InjectServices(this);
                }

                return onlineIdentification;
            }

            set
            {
                onlineIdentification = value;
            }
        }

        [Dependency]
        public IParameterManager ParameterManager
        {
            get
            {
                if (parameterManager == null)
                {
                    SystemManager.InjectServices(this);
                }

                return parameterManager;
            }

            set
            {
                parameterManager = value;
            }
        }

        [Dependency]
        public ILxdDescriptionManager LxdDescriptionManager
        {
            get
            {
                if (lxdDescriptionManager == null)
                {
                    SystemManager.InjectServices(this);
                }

                return lxdDescriptionManager;
            }

            set
            {
                lxdDescriptionManager = value;
            }
        }

        [Dependency]
        public ICommunication Communication
        {
            get
            {
                if (communication == null)
                {
                    SystemManager.InjectServices(this);
                }

                return communication;
            }

            set
            {
                communication = value;
            }
        }

        [Dependency]
        public IConnectionManager ConnectionManager
        {
            get
            {
                if (connectionManager == null)
                {
                    SystemManager.InjectServices(this);
                }

                return connectionManager;
            }
            set
            {
                connectionManager = value;
            }
        }

        /// <summary>
        /// Injection is skipped when SystemManager is not yet initialized, leaving it to the lazy
        /// getters; tracing may stay null, which is why every trace call uses ?.
        /// </summary>
        public void StartUp()
        {
            if (SystemManager.IsInitialized)
            {
                SystemManager.InjectServices(this);
            }

            tracing = SystemManager.GetTracing(this);
        }

        public bool SecurityVersion1Support => false;

        /// <summary>
        /// Reads subindex 10 of the security index and returns null if the parameter is unknown,
        /// the read fails or returns no value, or the raw value is not a defined SecurityStatus
        /// member.
        /// </summary>
        public SecurityStatus? GetCurrentSecurityStatus(IDevice device)
        {
            tracing?.EnterService(device);
            SecurityStatus? result = default;
            IParameter securityStatusParameter = ParameterManager.GetParameter(
                device, new IndexId(0x5905, 10));
            if (securityStatusParameter != null)
            {
                IParameterResult securityStatusResult = ParameterManager.Read(securityStatusParameter);
                if (securityStatusResult != null && !securityStatusResult.HasError)
                {
                    object value = securityStatusResult.ParameterValue?.DeviceValue;
                    if (value != null && Enum.IsDefined(typeof(SecurityStatus), value))
                    {
                        result = (SecurityStatus)value;
                    }
                }
            }

            tracing?.LeaveService(result);
            return result;
        }

        public bool ProvidesSecurityFunctions(IDevice device)
        {
            tracing?.EnterService(device);
            // A null device and a disabled security version both return false before any
            // description lookup.
            if (device == null || !SecurityVersion1Support)
            {
                tracing?.LeaveService(false);
                return false;
            }

            // The description manager is taken from SystemManager on each call rather than from an
            // injected field.
            IDeviceDescription description = SystemManager.GetService<IDescriptionManager>()?.GetDescription(device);
            if (description == null || description.Identity.EncodedType == null
                || !DeviceTypeCouldSupportSecurity(description.Identity.EncodedType))
            {
                tracing?.LeaveService(false);
                return false;
            }

            // The result rests only on the device description; the device itself is not read.
            var hasParameter = DeviceDescriptionKnowsSecurityVersionParameter(description);
            tracing?.LeaveService(hasParameter);
            return hasParameter;
        }

        /// <summary>
        /// Checks run from cheap to costly: the null connection throws, then the support flag, the
        /// device type and the description entry are checked, and only then are the security
        /// version and active user rights read over the connection.
        /// </summary>
        public CheckIfDeviceAuthenticationIsRequiredResult DetermineWhetherDeviceAuthenticationIsRequired(
            IConnection connection, IDeviceDescription deviceDescription, Version onlineSoftwareVersion,
            out Version onlineSecurityVersion)
        {
            tracing?.EnterService(connection, deviceDescription, onlineSoftwareVersion);
            // The out value is set first so that every early return leaves it null; it is only
            // filled once a version has been read.
            onlineSecurityVersion = null;
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (!SecurityVersion1Support)
            {
                var result0 = CheckIfDeviceAuthenticationIsRequiredResult.NotRequired;
                tracing?.LeaveService(result0);
                return result0;
            }

            if (deviceDescription == null
                || deviceDescription.Identity?.EncodedType == null
                || !DeviceTypeCouldSupportSecurity(deviceDescription.Identity.EncodedType))
            {
                var result1 = CheckIfDeviceAuthenticationIsRequiredResult.NotRequired;
                tracing?.LeaveService(result1);
                return result1;
            }

            // If the description lacks the entry, SecurityVersionParameterMustExist is asked
            // instead; in the shown code it returns false on every path, so the check ends with
            // NotRequired.
            bool securityVersionParameterExists = DeviceDescriptionKnowsSecurityVersionParameter(
                deviceDescription);
            if (!securityVersionParameterExists)
            {
                securityVersionParameterExists = SecurityVersionParameterMustExist(deviceDescription,
                    onlineSoftwareVersion);
            }

            if (!securityVersionParameterExists)
            {
                var result2 = CheckIfDeviceAuthenticationIsRequiredResult.NotRequired;
                tracing?.LeaveService(result2);
                return result2;
            }

            IResult<Version> securityVersionResult = ReadSecurityVersion(connection);
            // A null result or an error both count as the device not providing the version, which
            // differs from the CommunicationFailure used for the rights read below.
            if (null == securityVersionResult?.ResultObject || securityVersionResult.HasError)
            {
                var result3 = CheckIfDeviceAuthenticationIsRequiredResult.NotProvidedViaCommunication;
                tracing?.LeaveService(result3);
                return result3;
            }

            onlineSecurityVersion = securityVersionResult.ResultObject;
            // Only major version 1 continues, e.g. "1.3" goes on to the rights read while "0.9" or
            // "2.0" gives RequiresUpgrade; the version stays in the out parameter either way.
            if (onlineSecurityVersion.Major != 1)
            {
                var result4 = CheckIfDeviceAuthenticationIsRequiredResult.RequiresUpgrade;
                tracing?.LeaveService(result4);
                return result4;
            }

            IResult<uint> activeUserRightsResult = ReadActiveUserRights(connection);
            // ReadActiveUserRights returns null when the read throws, and that also lands here as
            // CommunicationFailure.
            if (null == activeUserRightsResult?.ResultObject || activeUserRightsResult.HasError)
            {
                var result5 = CheckIfDeviceAuthenticationIsRequiredResult.CommunicationFailure;
                tracing?.LeaveService(result5);
                return result5;
            }

            var authenticationResult = EvaluateActiveUserRights(activeUserRightsResult.ResultObject);
            tracing?.LeaveService(authenticationResult);
            return authenticationResult;
        }

        /// <summary>
        /// Writes the login command, then polls the login status until it leaves Running or five
        /// seconds pass; a failed write or a failed status read ends with GeneralErrorOccurred.
        /// </summary>
        public DeviceAuthenticationResult AuthenticateOnTheDevice(IConnection connection)
        {
            tracing?.EnterService(connection);
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            IResult initWriteResult = WriteCredentials(connection);
            if (initWriteResult.HasError)
            {
                tracing?.LeaveService(DeviceAuthenticationResult.GeneralErrorOccurred);
                return DeviceAuthenticationResult.GeneralErrorOccurred;
            }

            LogInStatus logInState = LogInStatus.Running;
            var stopPolling = System.DateTime.Now.AddSeconds(5);
            // Each pass sleeps 500 ms before reading, so the first read comes half a second after
            // the write and the deadline allows about ten reads; a status still Running at the
            // deadline falls to the default branch below.
            while (logInState == LogInStatus.Running && System.DateTime.Now <= stopPolling)
            {
                Thread.Sleep(500);
                IResult<uint> logInStatusReadResult = ReadLogInStatus(connection);
                if (logInStatusReadResult?.ResultObject == null || logInStatusReadResult.HasError)
                {
                    tracing?.LeaveService(DeviceAuthenticationResult.GeneralErrorOccurred);
                    return DeviceAuthenticationResult.GeneralErrorOccurred;
                }

                logInState = EvaluateLoginStatus(logInStatusReadResult.ResultObject);
            }

            DeviceAuthenticationResult result;
            switch (logInState)
            {
                case LogInStatus.Success:
                    {
                        result = DeviceAuthenticationResult.Success;
                        break;
                    }

                case LogInStatus.CredentialsInvalid:
                    {
                        result = DeviceAuthenticationResult.CredentialsInvalid;
                        break;
                    }

                case LogInStatus.Blocked:
                    {
                        result = DeviceAuthenticationResult.Blocked;
                        break;
                    }

                default:
                    {
                        result = DeviceAuthenticationResult.GeneralErrorOccurred;
                        break;
                    }
            }

            tracing?.LeaveService(result);
            return result;
        }

        /// <summary>
        /// The username comes from the device's current connection credentials, so it is null when
        /// there is no connection or no credentials.
        /// </summary>
        public IResult ChangePassword(IDevice device, string newPassword)
        {
            tracing?.EnterService(device);
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            string username = GetCurrentUsername(device);
            var changePasswordCommand = new ChangePasswordCommand(device, ParameterManager);
            IResult result = changePasswordCommand.ChangePassword(username, newPassword);
            tracing?.LeaveService(result);
            return result;
        }

        /// <summary>
        /// Creates a new command per call; the device's busy check and polling all happen inside
        /// it, and this method blocks until the polling ends.
        /// </summary>
        public IResult ChangeSecurityMode(IDevice device, SecurityStatus securityStatus)
        {
            tracing?.EnterService(device, securityStatus);
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            var changeSecurityModeCommand = new ChangeSecurityModeCommand(device, ParameterManager);
            IResult result = changeSecurityModeCommand.ChangeSecurityMode(securityStatus);
            tracing?.LeaveService(result);
            return result;
        }

        public IResult ResetDeviceToDeliveryStatus(IDevice device)
        {
            tracing?.EnterService(device);
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            var command = new ResetDeviceToDeliveryStatusCommand(device, ParameterManager);
            IResult result = command.ResetDevice();
            tracing?.LeaveService(result);
            return result;
        }

        /// <summary>
        /// Rules are checked in order, and only the first one broken is reported: length of at
        /// least 8, no username inside the password (ignoring case), then at least one uppercase
        /// letter, one lowercase letter and one digit. E.g. "abcdefg1" fails on uppercase,
        /// "Xop12345a" fails for username "op", and "Abcdefg1" passes.
        /// </summary>
        public bool IsValidPassword(string password, string username, out string errorMessage)
        {
            tracing?.EnterService();
            errorMessage = null;
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // The length counts UTF-16 chars, so a character outside the Basic Multilingual Plane
            // counts as two.
            var minimumLength = 8;
            if (password.Length < minimumLength)
            {
                errorMessage = Resources.PasswordLengthError;
                tracing?.LeaveService(false);
                return false;
            }

            if (!string.IsNullOrEmpty(username)
                && password.IndexOf(username, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errorMessage = Resources.PasswordContainsUsernameError;
                tracing?.LeaveService(false);
                return false;
            }

            bool upperCaseLetterFound = false;
            bool lowerCaseLetterFound = false;
            bool digitFound = false;
            // char.IsUpper, IsLower and IsDigit use Unicode categories, so non-ASCII letters and
            // digits count, and other characters such as symbols are neither required nor
            // rejected.
            foreach (var c in password)
            {
                if (char.IsUpper(c))
                {
                    upperCaseLetterFound = true;
                }
                else if (char.IsLower(c))
                {
                    lowerCaseLetterFound = true;
                }
                else if (char.IsDigit(c))
                {
                    digitFound = true;
                }
            }

            if (!upperCaseLetterFound)
            {
                errorMessage = Resources.PasswordUpperCaseError;
            }
            else if (!lowerCaseLetterFound)
            {
                errorMessage = Resources.PasswordLowerCaseError;
            }
            else if (!digitFound)
            {
                errorMessage = Resources.PasswordDigitError;
            }

            var result = errorMessage == null;
            tracing?.LeaveService(result);
            return result;
        }

        public string GetCurrentUsername(IDevice device)
        {
            // The cast throws InvalidCastException if the device is not an IConnectableElement;
            // the null-conditional chain returns null when there is no connection or no
            // credentials.
            return this.ConnectionManager.GetConnection((IConnectableElement) device)?.Credentials?.Username;
        }

        private static bool DeviceTypeCouldSupportSecurity(string encodedType)
        {
            // An empty or null encoded type is rejected before the prefix test.
            return !string.IsNullOrEmpty(encodedType)
                && EncodedTypePrefixesOfDevicesWithSecurity.Any(encodedType.StartsWith);
        }

        /// <summary>
        /// Looks up the security version's index in the LXD object list and checks that its
        /// subindex exists. A simple object counts only for subindex 0, a record or array object
        /// must hold the subindex, and a missing LXD, object list or object gives false.
        /// </summary>
        private bool DeviceDescriptionKnowsSecurityVersionParameter(IDeviceDescription deviceDescription)
        {
            if (deviceDescription == null)
            {
                return false;
            }

            var lxd = LxdDescriptionManager?.GetLxd(deviceDescription);
            if (lxd?.Device?.ObjectList?.Objects == null || lxd.Device.ObjectList.Objects.Count == 0)
            {
                return false;
            }

            var object2025 = lxd.Device.ObjectList.GetObject(indexIdSecurityVersion.Index);
            if (object2025 == null)
            {
                return false;
            }

            // With subindex 32, a simple object fails this test and also the two below, so it
            // yields false.
            if (object2025.IsSimpleObject && indexIdSecurityVersion.SubIndex == 0x00)
            {
                return true;
            }

            if (object2025.IsRecordObject)
            {
                return object2025.GetRecordSubObject(indexIdSecurityVersion.SubIndex) != null;
            }

            return object2025.IsArrayObject && object2025.GetArraySubObject(indexIdSecurityVersion.SubIndex) != null;
        }

        private static bool SecurityVersionParameterMustExist(IDeviceDescription deviceDescription,
            Version onlineSoftwareVersion)
        {
            string encodedType = deviceDescription?.Identity?.EncodedType;
            if (string.IsNullOrEmpty(encodedType))
            {
                return false;
            }

            if (DeviceTypeCouldSupportSecurity(encodedType))
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Version.Parse throws on null or malformed text, and also on a single component such as
        /// "1", since it needs at least major.minor. The exception is kept in a result with a null
        /// version, which the caller reports as NotProvidedViaCommunication.
        /// </summary>
        private IResult<Version> ReadSecurityVersion(IConnection connection)
        {
            IResult<Version> result;
            try
            {
                IResult<ParameterId, string> securityVersionReadResult = this.OnlineIdentification.ReadString(
                    connection, indexIdSecurityVersion);
                result = new Result<Version>(
                    Version.Parse(securityVersionReadResult.ResultObject), securityVersionReadResult.ErrorObject);
            }
            catch (Exception exception)
            {
                result = new Result<Version>(null, exception);
            }

            return result;
        }

        /// <summary>
        /// Returns null instead of an error result when the read throws; the caller's null check
        /// maps that to CommunicationFailure.
        /// </summary>
        private IResult<uint> ReadActiveUserRights(IConnection connection)
        {
            IResult<uint> result;
            try
            {
                IResult<ParameterId, uint> activeUserRightsReadResult = this.OnlineIdentification.ReadUInt(
                    connection, indexIdStatusActiveUserRights);
                result = new Result<uint>(activeUserRightsReadResult.ResultObject, activeUserRightsReadResult.ErrorObject);
            }
            catch
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// A rights value of 0 means authentication is required, and any non-zero value means it is
        /// not.
        /// </summary>
        private static CheckIfDeviceAuthenticationIsRequiredResult EvaluateActiveUserRights(uint activeUserRights)
        {
            if (activeUserRights == 0u)
            {
                return CheckIfDeviceAuthenticationIsRequiredResult.Required;
            }

            return CheckIfDeviceAuthenticationIsRequiredResult.NotRequired;
        }

        /// <summary>
        /// Missing credentials or missing fields become empty strings, so a connection without
        /// credentials sends "L\t\t"; any exception from the write is wrapped into an error Result
        /// instead of propagating.
        /// </summary>
        private IResult WriteCredentials(IConnection connection)
        {
            var username = string.Empty;
            var password = string.Empty;
            if (connection?.Credentials != null)
            {
                if (connection.Credentials?.Username != null)
                {
                    username = connection.Credentials.Username;
                }

                if (connection.Credentials?.Password != null)
                {
                    password = connection.Credentials.Password;
                }
            }

            IResult result;
            try
            {
                var command = $"L\t{username}\t{password}";
                result = new Result(WriteString(connection, indexIdAuthenticationObject, command).ErrorObject);
            }
            catch (Exception exception)
            {
                result = new Result(exception);
            }

            return result;
        }

        /// <summary>
        /// An exception becomes a result with value 0 and the exception attached, and the poll
        /// loop's HasError check decides whether that ends the login.
        /// </summary>
        private IResult<uint> ReadLogInStatus(IConnection connection)
        {
            IResult<uint> result;
            try
            {
                IResult<ParameterId, uint> logInStateReadResult = this.OnlineIdentification.ReadUInt(
                    connection, indexIdStatusUserManagementCommand);
                result = new Result<uint>(logInStateReadResult.ResultObject, logInStateReadResult.ErrorObject);
            }
            catch (Exception exception)
            {
                result = new Result<uint>(0, exception);
            }

            return result;
        }

        /// <summary>
        /// 8, 9 and 10 are final outcomes; every other value, including 0, keeps the login poll
        /// running.
        /// </summary>
        private static LogInStatus EvaluateLoginStatus(uint executionStatus)
        {
            if (8u == executionStatus)
            {
                return LogInStatus.Success;
            }

            if (9u == executionStatus)
            {
                return LogInStatus.CredentialsInvalid;
            }

            if (10u == executionStatus)
            {
                return LogInStatus.Blocked;
            }

            return LogInStatus.Running;
        }

        /// <summary>
        /// An item definition of type String is built for the index and subindex, and the value is
        /// written over the connection's channel. If the definition fails, its error is returned
        /// and nothing is written.
        /// </summary>
        private IResult WriteString(IConnection connection, IndexId parameterId, string value)
        {
            IResult<IConnection, IItemDefinition> itemDefinitionResult = CreateItemDefinition(
                connection, parameterId, ItemDataType.String);
            if (itemDefinitionResult.HasError)
            {
                return new Result(itemDefinitionResult.ErrorObject);
            }

            IDoneResult writeResult = this.Communication.Write(
                connection.Channel, itemDefinitionResult.ResultObject, value);
            return new Result(writeResult.ErrorObject);
        }

        private IResult<IConnection, IItemDefinition> CreateItemDefinition(
            IConnection connection, IndexId indexId, ItemDataType itemDataType)
        {
            return this.Communication.CreateItemDefinitionByIndex(connection, indexId.Index,
                indexId.SubIndex, itemDataType);
        }
    }
}
