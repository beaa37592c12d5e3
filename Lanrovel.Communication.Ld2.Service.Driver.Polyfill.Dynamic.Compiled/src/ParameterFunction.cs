using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Extensions;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Resources;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Parser;
using System.Linq.Expressions;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Compiled
{
    /// <summary>
    /// Represents a function to read and test a device parameter according to corresponding device setting (<see cref="IParameterSetting"/>).
    /// </summary>
    public class ParameterFunction
    {
        private readonly Lazy<Delegate> booleanDelegate;
        private readonly Lazy<Delegate> valueDelegate;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterFunction"/> class.
        /// </summary>
        /// <param name="setting">Describes the parameter setting</param>
        public ParameterFunction(IParameterSetting setting)
        {
            Setting = setting;

            this.booleanDelegate = new Lazy<Delegate>(() =>
            {
                return this.CompileDelegate(this.Setting.BooleanExpression, typeof(bool));
            });
            // The transform must return the setting's own DataType, because DeviceFunction
            // declares that same type for this parameter when it compiles its expressions.
            this.valueDelegate = new Lazy<Delegate>(() =>
            {
                return this.CompileDelegate(this.Setting.ValueExpression, Setting.DataType.ToClrType());
            });
        }

        /// <summary>
        /// Contains the parameter setting (<see cref="IParameterSetting"/>).
        /// </summary>
        public IParameterSetting Setting { get; }

        /// <summary>
        /// Reads Setting's parameter from device using <paramref name="readFunction"/>.
        /// </summary>
        /// <param name="readFunction"><see cref="Func{TResult}"/> to read a desired device parameter.</param>
        /// <returns>Returns the read <see cref="ReadSingleResult"/>.</returns>
        public async Task<ReadSingleResult> GetValueAsync(Func<DrvParameter, Task<ReadSingleResult>> readFunction)
        {
            DrvParameter parameter = Setting.GetParameter();
            ReadSingleResult result = await readFunction(parameter)
                .ConfigureAwait(false);

            // With no transform, or after a failed read, the raw read result passes through
            // unchanged.
            if (string.IsNullOrWhiteSpace(Setting.ValueExpression) || result.Result.Failed)
            {
                return result;
            }

            try
            {
                Delegate del = this.valueDelegate.Value;
                // The value may not fit the parameter type, so invocation may throw.
                object value = del.DynamicInvoke(result.Value);
                return new ReadSingleResult(parameter, value, true);
            }
            catch
            {
                // Any exception from the transform, including one from compiling it on first use,
                // becomes an InvalidCast driver error, which GetIsDevice treats as a failed read.
                return new ReadSingleResult(parameter, SoltanoError.InvalidCast, SoltanoErrorCategory.DriverError, true);
            }
        }

        /// <summary>
        /// Tests whether the specified value matches corresponding setting's boolean expression.
        /// </summary>
        /// <param name="value">Value that shall be tested.</param>
        /// <returns>Returns a <see cref="ParameterTestResult"/></returns>
        /// <remarks>If the result behaviour of the setting equals <see cref="ParameterResultBehaviour.SuccessIsOk"/> and the expression evaluates to <c>false</c>, <see cref="ParameterTestResult.Fail"/> will be returned, otherwise if the setting's result behaviour equals <see cref="ParameterResultBehaviour.SuccessIsFail"/> and the expression evaluates to <c>true</c>, <see cref="ParameterTestResult.Unknown"/> will be returned.</remarks>
        public ParameterTestResult Test(ReadSingleResult value)
        {
            if (string.IsNullOrWhiteSpace(this.Setting.BooleanExpression))
            {
                // No test expression means any read value passes.
                return ParameterTestResult.Success;
            }

            try
            {
                Delegate del = this.booleanDelegate.Value;
                bool exprRes = (bool)del.DynamicInvoke(value.Value);

                if (Setting.ResultBehaviour == ParameterResultBehaviour.SuccessIsOk)
                {
                    return exprRes ? ParameterTestResult.Success : ParameterTestResult.Fail;
                }
                else if (Setting.ResultBehaviour == ParameterResultBehaviour.SuccessIsFail)
                {
                    // With SuccessIsFail a true expression yields Unknown, which makes
                    // DeviceFunction accept the device at once without the remaining parameters or
                    // the final expression.
                    return exprRes ? ParameterTestResult.Unknown : ParameterTestResult.Success;
                }

                // Any other ResultBehaviour ignores the expression result and passes.
                return ParameterTestResult.Success;
            }
            catch
            {
                // An exception while compiling or testing, such as a null result unboxed to bool,
                // counts as Fail rather than propagating.
                return ParameterTestResult.Fail;
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format(TextData.ToStringParameterFunction, Setting?.Index, Setting?.SubIndex, this.Setting?.DataType);
        }

        private Delegate CompileDelegate(string expression, Type returnType)
        {
            Type valueType = Setting.DataType.ToClrType();
            // The single lambda argument carries the setting's VariableName, so both expressions
            // of a parameter refer to its value by that name.
            ParameterExpression par = Expression.Parameter(valueType, Setting.VariableName);
            ParameterExpression[] pars = [par];
            Expression body = new ExpressionParser(pars, expression, null, new ParsingConfig()).Parse(returnType, true);
            LambdaExpression lamda = Expression.Lambda(body, par);
            return lamda.Compile();
        }
    }
}
