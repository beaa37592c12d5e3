/*
 * Sends a change-password request for one user to a device through two parameters: a command
 * parameter that takes a tab-separated string, and a status parameter that reports progress and
 * outcome. ChangePassword first reads the status and refuses to start while it reads 1. It then
 * writes the command string, polls the status through the CommandBase helpers, and maps the final
 * status byte to a Result that carries a resource message.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations.Properties;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Implementations
{
    internal class ChangePasswordCommand : CommandBase
    {
        private readonly ITracing tracing;

        public ChangePasswordCommand(IDevice device, IParameterManager parameterManager)
            : base(device, parameterManager)
        {
            tracing = SystemManager.GetTracing(this);
        }

        public IResult ChangePassword(string username, string password)
        {
            // Only the username is passed to the trace; the password is not.
            tracing?.EnterMethod(username);
            // Fields are joined with tab characters, e.g. user "op" and password "Abc12345" give
            // "C\top\tAbc12345"; a null username becomes an empty field under string
            // concatenation.
            var passwordCommand = "C\t" + username + "\t" + password;
            IParameter securityCommandParameter = GetParameter(securityCommandParameterId);
            IParameter securityStatusParameter = GetParameter(securityStatusParameterId);
            IParameterValue parameterValue = ParameterManager.CreateParameterValue(
                securityCommandParameter, passwordCommand, passwordCommand);

            (_, var securityStatus, _) = ReadStatus(securityStatusParameter);
            // The ok flag of the read is discarded, so a failed read yields status 0 and does not
            // block the write.
            if (securityStatus == 1)
            {
                tracing?.LeaveMethod(Resources.ErrorCommandInUse);
                return new Result(Resources.ErrorCommandInUse);
            }

            IParameterResult parameterSetResult = ParameterManager.Write(parameterValue);
            if (parameterSetResult.HasError)
            {
                tracing?.LeaveMethod(parameterSetResult.Error?.ToString() ?? Resources.UnknownError);
                return new Result(parameterSetResult.Error?.ToString() ?? Resources.UnknownError);
            }

            // Here only 1 counts as busy for the sleep between reads; on a read failure or timeout
            // PollStatus returns byte.MaxValue with an error, which is passed straight back.
            IResult<byte> statusResult = PollStatus(securityStatusParameter, new byte[] { 1 });
            if (statusResult.HasError)
            {
                tracing?.LeaveMethod(statusResult.ErrorObject);
                return new Result(statusResult.ErrorObject);
            }

            IResult result;
            // Only 32 means success; 33, 34 and 35 map to their specific messages, and any other
            // final status falls to the unknown-error text.
            switch (statusResult.ResultObject)
            {
                case 32:
                    {
                        result = new Result();
                        break;
                    }

                case 33:
                    {
                        result = new Result(Resources.ErrorInvalidCommandFormat);
                        break;
                    }

                case 34:
                    {
                        result = new Result(Resources.ErrorUserNotFound);
                        break;
                    }

                case 35:
                    {
                        result = new Result(Resources.ErrorPasswordRules);
                        break;
                    }

                default:
                    result = new Result($"{Resources.UnknownError} {securityStatus}");
                    break;
            }

            tracing?.LeaveMethod(result);
            return result;
        }

        /// <summary>
        /// Both ids share the same index and differ only in subindex: 1 takes the command string, 2
        /// reports its status.
        /// </summary>
        private readonly ParameterId securityCommandParameterId = new IndexId(22789, 1);
        private readonly ParameterId securityStatusParameterId = new IndexId(22789, 2);
    }
}
