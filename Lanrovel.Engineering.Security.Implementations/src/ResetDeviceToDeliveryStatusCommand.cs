/*
 * Resets a device to its delivery state through one command parameter that serves as both trigger
 * and status. ResetDevice refuses to run while that parameter reads 1 or 2. Otherwise it writes 1
 * and polls the parameter until it leaves those values or times out.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations.Properties;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Implementations
{
    internal class ResetDeviceToDeliveryStatusCommand : CommandBase
    {
        private readonly ITracing tracing;

        public ResetDeviceToDeliveryStatusCommand(IDevice device, IParameterManager parameterManager)
            : base(device, parameterManager)
        {
            tracing = SystemManager.GetTracing(this);
        }

        public IResult ResetDevice()
        {
            tracing?.EnterMethod();
            IParameter commandParameter = GetParameter(commandParameterId);

            (_, var status, _) = ReadStatus(commandParameter);
            // A failed status read yields 0 here, so it does not stop the reset from being
            // written.
            if (status == 1 || status == 2)
            {
                tracing?.LeaveMethod(Resources.ErrorCommandInUse);
                return new Result(Resources.ErrorCommandInUse);
            }

            Result result = WriteParameter(commandParameter, 1);
            if (result.HasError)
            {
                tracing?.LeaveMethod(result.ErrorObject);
                return new Result(result.ErrorObject);
            }

            // Unlike the other commands, the polled byte is returned as is, with no mapping to
            // messages: callers get the raw final status, or byte.MaxValue with an error on a read
            // failure or timeout.
            IResult<byte> statusResult = PollStatus(commandParameter, new byte[] { 1, 2 });
            tracing?.LeaveMethod(statusResult);
            return statusResult;
        }

        /// <summary>
        /// The parameter is fetched again through GetParameter on every ResetDevice call.
        /// </summary>
        private readonly ParameterId commandParameterId = new IndexId(0x2022, 52);
    }
}
