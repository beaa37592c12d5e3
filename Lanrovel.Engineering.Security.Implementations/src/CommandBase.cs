/*
 * Shared base for device commands, each bound to the one device given at construction. It resolves
 * parameters by id for that device, reads a status parameter as a single byte, writes a byte
 * value, and polls a status parameter until it leaves its busy state or five seconds pass.
 * Subclasses use these in a fixed order: check status, write, then poll. ParameterManager stays
 * open to subclasses for writes the byte helper does not cover, such as the string command in
 * ChangePasswordCommand.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Security.Implementations.Properties;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Implementations
{
    internal abstract class CommandBase
    {
        private readonly IDevice device;
        private readonly ITracing tracing;

        protected CommandBase(IDevice device, IParameterManager parameterManager)
        {
            this.device = device;
            ParameterManager = parameterManager;
            tracing = SystemManager.GetTracing(this);
        }

        protected IParameterManager ParameterManager { get; }

        protected IParameter GetParameter(ParameterId parameterId)
        {
            return ParameterManager.GetParameter(device, parameterId);
        }

        /// <summary>
        /// The loop ends in one of three ways: on a failed read, returning byte.MaxValue with the
        /// message; when the status is neither 1 nor 2; or when the five-second deadline on the
        /// local clock passes. E.g. reads of 1, 1, 0 with inProcessValues {1, 2} sleep twice and
        /// then return 0.
        /// </summary>
        protected IResult<byte> PollStatus(IParameter parameter, byte[] inProcessValues)
        {
            tracing?.EnterMethod(parameter);
            (bool ok, byte status, string value) statusReadResult;
            var stopPolling = System.DateTime.Now.AddSeconds(5);
            do
            {
                statusReadResult = ReadStatus(parameter);
                if (!statusReadResult.ok)
                {
                    tracing?.LeaveMethod(statusReadResult.value);
                    return new Result<byte>(byte.MaxValue, statusReadResult.value);
                }

                // The pause depends on the caller's busy values, so a busy status missing from
                // inProcessValues is read again without waiting.
                if (inProcessValues.Contains(statusReadResult.status))
                {
                    Thread.Sleep(250);
                }

                // The exit test checks 1 and 2 directly, whatever inProcessValues holds.
                if (statusReadResult.status != 0x01 && statusReadResult.status != 0x02)
                {
                    break;
                }
            }
            while (System.DateTime.Now < stopPolling);

            IResult<byte> result;
            // Timeout is decided by the clock after the loop, not by the last status read.
            if (System.DateTime.Now > stopPolling)
            {
                result = new Result<byte>(byte.MaxValue, Resources.ErrorTimeout);
            }
            else
            {
                result = new Result<byte>(statusReadResult.status);
            }

            return result;
        }

        /// <summary>
        /// Returns (false, 0, message) when the read reports an error, else (true, status, null);
        /// Convert.ToByte throws for values outside 0..255 or for non-numeric text instead of
        /// returning false.
        /// </summary>
        protected (bool ok, byte status, string value) ReadStatus(IParameter statusParameter)
        {
            var statusParameterResult = ParameterManager.Read(statusParameter);
            if (statusParameterResult.HasError)
            {
                return (false, 0, statusParameterResult.Error?.ToString() ?? Resources.UnknownError);
            }

            var status = Convert.ToByte(
                statusParameterResult.ParameterValue.DeviceValue, CultureInfo.InvariantCulture);

            return (true, status, null);
        }

        /// <summary>
        /// The byte is passed as both values of the new parameter value; an empty Result means the
        /// write succeeded.
        /// </summary>
        protected Result WriteParameter(IParameter parameter, byte value)
        {
            IParameterValue parameterValue = ParameterManager.CreateParameterValue(parameter, value, value);
            IParameterResult parameterResult = ParameterManager.Write(parameterValue);
            if (parameterResult.HasError)
            {
                return new Result(parameterResult.Error?.ToString() ?? Resources.UnknownError);
            }

            return new Result();
        }
    }
}
