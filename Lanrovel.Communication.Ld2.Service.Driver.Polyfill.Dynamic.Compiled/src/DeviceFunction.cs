using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Extensions;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Resources;
using Lanrovel.Logging.Contracts;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Parser;
using System.Linq.Expressions;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Compiled
{
    /// <summary>
    /// Represents a function to determine whether a device is suitable for a device setting.
    /// </summary>
    public class DeviceFunction
    {
        /// <summary>
        /// Compiled on first use only, so a device setting that never matches never pays for
        /// parsing its expressions.
        /// </summary>
        private readonly Lazy<Delegate> booleanDelegate;
        private readonly ILog log;
        private readonly Lazy<Delegate> maxReadDelegate;
        private readonly Lazy<Delegate> maxWriteDelegate;
        private readonly Lazy<ParameterFunction[]> parameterFunctions;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceFunction"/> class.
        /// </summary>
        /// <param name="settings">Contains the device function settings</param>
        /// <param name="log">Provides logging capabilities</param>
        public DeviceFunction(IDeviceSetting settings, ILog log)
        {
            this.Settings = settings;
            this.log = log;
            booleanDelegate = new Lazy<Delegate>(() =>
            {
                return this.CompileDelegate(settings.BooleanExpression, typeof(bool));
            });
            maxReadDelegate = new Lazy<Delegate>(() =>
            {
                return this.CompileDelegate(settings.MaxReadBlockSizeExpression, settings.BlockSizeDataType.ToClrType());
            });
            maxWriteDelegate = new Lazy<Delegate>(() =>
            {
                return this.CompileDelegate(settings.MaxWriteBlockSizeExpression, settings.BlockSizeDataType.ToClrType());
            });
            // Parameters are ordered by OrderNumber, and that order fixes both the read sequence
            // and the position of each value in the compiled expressions' argument lists.
            parameterFunctions = new Lazy<ParameterFunction[]>(() =>
            {
                return settings.Parameters
                    .OrderBy(s => s.OrderNumber)
                    .Select(s => new ParameterFunction(s))
                    .ToArray();
            });
        }

        /// <summary>
        /// Contains the device function settings
        /// </summary>
        public IDeviceSetting Settings { get; }

        /// <summary>
        /// Determines asynchronously whether the device is suitable according to Settings
        /// </summary>
        /// <param name="readFunction"><see cref="Func{DrvParameter}"/> to read a device parameter</param>
        /// <returns>Returns a <see cref="DeviceFunctionResult"/>containing the determination result with block size information, if the device is suitable.</returns>
        public async Task<DeviceFunctionResult> IsDeviceAsync(Func<DrvParameter, Task<ReadSingleResult>> readFunction)
        {
            List<ReadSingleResult> results = [];
            bool testRes = await GetIsDevice(readFunction, results)
                .ConfigureAwait(false);

            if (!testRes)
            {
                return new DeviceFunctionResult(Settings.DeviceType);
            }

            object[] parameters = results
                                .Select(r => r.Value)
                                .Concat(Enumerable.Repeat<object>(null!, this.parameterFunctions.Value.Length - results.Count))
                                .ToArray();

            // A positive configured size wins; zero or a negative value falls back to the
            // expression, which receives the parameter values in the same order as the boolean
            // expression, with unread trailing values passed as null (default for value types).
            int readBlockSize = this.Settings.MaxReadBlockSize > 0
                ? this.Settings.MaxReadBlockSize
                : Convert.ToInt32(this.maxReadDelegate.Value.DynamicInvoke(parameters));

            int writeBlockSize = this.Settings.MaxWriteBlockSize > 0
                ? this.Settings.MaxWriteBlockSize
                : Convert.ToInt32(this.maxWriteDelegate.Value.DynamicInvoke(parameters));

            return new DeviceFunctionResult(true, this.Settings.DeviceType, readBlockSize, writeBlockSize);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format(TextData.ToStringDeviceFunction, Settings?.DeviceType);
        }

        private Delegate CompileDelegate(string expression, Type returnType)
        {
            // Each parameter becomes one lambda argument named by its VariableName, so expressions
            // refer to read values by those names and the argument count must equal the parameter
            // count.
            ParameterExpression[] expressionParameters = this.parameterFunctions.Value
                        .Select(f => Expression.Parameter(f.Setting.DataType.ToClrType(), f.Setting.VariableName))
                        .ToArray();

            // The parsed body must yield returnType; a mismatch or an unknown variable name throws
            // here, on the first access of the owning Lazy.
            Expression body = new ExpressionParser(expressionParameters, expression, null, new ParsingConfig()).Parse(returnType, true);
            LambdaExpression lamda = Expression.Lambda(body, parameters: expressionParameters);
            return lamda.Compile();
        }

        private async Task<bool> GetIsDevice(Func<DrvParameter, Task<ReadSingleResult>> readFunction, List<ReadSingleResult> results)
        {
            ILogExpression logX = this.log.Create("GetIsDevice")
                                    .Level(LogLevel.Meta)
                                    .Text(this.ToString)
                                    .Text(TextData.DeviceFunctionGetIsDevice, this.parameterFunctions.Value.Length)
                                    .StartSpan();

            try
            {
                ParameterFunction[] parameters = this.parameterFunctions.Value;
                // Values are read one at a time and stop at the first failure, so later parameters
                // are never read once an earlier one fails or tests other than Success.
                for (int i = 0; parameters.Length > i; i++)
                {
                    ParameterFunction? parameter = parameters[i];
                    ReadSingleResult value = await parameter.GetValueAsync(readFunction)
                        .ConfigureAwait(false);
                    logX.Text(TextData.DeviceFunctionReadParameter, parameter, value.Result.Success, value.Value);

                    if (value.Result.Failed)
                    {
                        return false;
                    }

                    // The value is kept before it is tested, so the list always lines up with the
                    // parameters array up to the point the loop stops.
                    results.Add(value);
                    ParameterTestResult testRes = parameter.Test(value);
                    logX.Text(TextData.DeviceFunctionTestParameter, testRes);

                    if (testRes != ParameterTestResult.Success)
                    {
                        // Unknown counts as a match without evaluating the final expression; in
                        // that case IsDeviceAsync still computes block sizes from a partial value
                        // list, padding the unread values with defaults.
                        return testRes == ParameterTestResult.Unknown;
                    }
                }

                // Without a final expression the device never matches, even if every parameter
                // test passed.
                if (string.IsNullOrWhiteSpace(Settings.BooleanExpression))
                {
                    logX.Text(TextData.DeviceFunctionNoBooleanExpression);
                    return false;
                }

                object boolValue = this.booleanDelegate.Value.DynamicInvoke([.. results.Select(r => r.Value)]);
                logX.Text(TextData.DeviceFunctionBooleanExpression, boolValue);
                // Only a boxed true counts as a match; null or any non-bool result is treated as
                // no match.
                return boolValue is true;
            }
            finally
            {
                // Written in finally so the span is logged on every return path and when an
                // exception escapes.
                logX.Write();
            }
        }
    }
}
