/*
 * Switches a device's security mode using two parameters on the same index: one receives the
 * requested SecurityStatus as a byte, the other is written to trigger the change and then read
 * back as its status. ChangeSecurityMode refuses to start while the trigger parameter reads 1 or
 * 2. It then writes the mode byte, writes 1 to the trigger, polls the trigger until it leaves 1
 * and 2, and maps the final value to a Result.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations.Properties;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Implementations
{
    internal class ChangeSecurityModeCommand : CommandBase
    {
        private readonly ITracing tracing;

        public ChangeSecurityModeCommand(IDevice device, IParameterManager parameterManager)
            : base(device, parameterManager)
        {
            tracing = SystemManager.GetTracing(this);
        }

        public IResult ChangeSecurityMode(SecurityStatus securityStatus)
        {
            tracing?.EnterMethod(securityStatus);
            IParameter securityCommandParameter = GetParameter(securityCommandParameterId);
            IParameter securityStatusParameter = GetParameter(securityStatusParameterId);

            (_, var status, _) = ReadStatus(securityCommandParameter);
            // 1 and 2 are the same busy values passed to PollStatus below; because the ok flag is
            // dropped, a failed read gives 0 and lets the command proceed.
            if (status == 1 || status == 2)
            {
                tracing?.LeaveMethod(Resources.ErrorCommandInUse);
                return new Result(Resources.ErrorCommandInUse);
            }

            // The status parameter receives the requested securityStatus argument.
            // This write must happen before the command trigger at 132.
            Result statusResult = WriteParameter(securityStatusParameter, (byte)securityStatus);
            if (statusResult.HasError)
            {
                tracing?.LeaveMethod(statusResult.ErrorObject);
                return new Result(statusResult.ErrorObject);
            }

            // Writing 1 starts the change, and the same parameter is then polled for the outcome.
            statusResult = WriteParameter(securityCommandParameter, 1);
            if (statusResult.HasError)
            {
                tracing?.LeaveMethod(statusResult.ErrorObject);
                return new Result(statusResult.ErrorObject);
            }

            // Both 1 and 2 cause a 250 ms pause between reads; a read error or the five-second
            // timeout comes back with HasError and is returned as an error Result.
            IResult<byte> result = PollStatus(securityCommandParameter, new byte[] { 1, 2 });
            if (result.HasError)
            {
                tracing?.LeaveMethod(result.ErrorObject);
                return new Result(result.ErrorObject);
            }

            IResult result2;
            // 0 means the mode was changed; 3 and 4 report cancellation and missing access, and
            // any other value falls to the unknown-error message.
            switch (result.ResultObject)
            {
                case 0:
                    {
                        result2 = new Result();
                        break;
                    }

                case 3:
                    {
                        result2 = new Result(Resources.ErrorActionCancelled);
                        break;
                    }

                case 4:
                    {
                        result2 = new Result(Resources.ErrorNoAccess);
                        break;
                    }

                default:
                    result2 = new Result($"{Resources.UnknownError} {status}");
                    break;
            }

            tracing?.LeaveMethod(result2);
            return result2;
        }

        /// <summary>
        /// Subindex 12 receives the mode byte and subindex 11 is both trigger and status; the cast
        /// of the enum to byte decides the value the device sees.
        /// </summary>
        private readonly ParameterId securityStatusParameterId = new IndexId(22789, 12);
        private readonly ParameterId securityCommandParameterId = new IndexId(22789, 11);
    }
}
