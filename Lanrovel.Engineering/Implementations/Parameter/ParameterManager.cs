/*
 * Builds each device's parameter list lazily from the descriptions of the device and its modules,
 * and caches it per device instance. Reads and writes go through the device items when the device
 * has an open connection. Otherwise they use the project device's offline values, and a read falls
 * back to the definition's default. ToValue converts values to the definition's data type and
 * marks them invalid instead of throwing. Parameters must be DeviceParameter and devices
 * ProjectDevice, since several methods cast to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>
    /// The parameters of each device, from its description and those of the modules in its slots.
    /// Values are read from and written to the device while it has an open connection, else kept
    /// with the device (a parameter nothing has written yet reads as its default). A write needs
    /// the parameter's write access and a valid value.
    /// </summary>
    internal sealed class ParameterManager : ICodeParameterManager, IIndexParameterManager
    {
        /// <summary>
        /// A weak table: a device's list lives as long as the device object and is built once, on
        /// first request, by CreateParameters.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, List<DeviceParameter>> parameters = new System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, List<DeviceParameter>>();

        [Dependency]
        public IDeviceModuleManager DeviceModuleManager { get; set; }

        [Dependency]
        public DeviceItems Items { get; set; }

        public IParameter GetParameter(IDevice device, ParameterId parameterId)
        {
            return this.parameters.GetValue(device, this.CreateParameters).FirstOrDefault(parameter => parameter.Id == parameterId);
        }

        public ICodeParameter GetCodeParameter(IDevice device, int code, int subCode)
        {
            // Null when no parameter has this code and subcode, or when the parameter found is not
            // a code parameter.
            return this.GetParameter(device, new CodeId(code, subCode)) as ICodeParameter;
        }

        public IParameter GetIndexParameter(IDevice device, int index, int subIndex)
        {
            return this.GetParameter(device, new IndexId(index, subIndex));
        }

        public ReadOnlyCollection<IParameter> GetParameters(IDevice device)
        {
            return new ReadOnlyCollection<IParameter>(this.parameters.GetValue(device, this.CreateParameters));
        }

        public IParameterResult Read(IParameter parameter)
        {
            var deviceParameter = (DeviceParameter)parameter;
            ParameterDefinition definition = deviceParameter.Definition;
            IConnection connection = this.Items.GetOpenConnection(deviceParameter.Device);
            if (connection != null)
            {
                IResult<ParameterId, object> read = this.Items.Read(connection, parameter.Id, DeviceItems.ItemDataTypeOf(definition.DataType));
                if (read.HasError)
                {
                    return new ParameterResult(parameter, null, read.ErrorObject);
                }

                // A value read from the device is converted and marked verified; it may still be
                // invalid if conversion or the range check fails.
                return new ParameterResult(parameter, ToValue(parameter, read.ResultObject, true), null);
            }

            // Offline, a value written earlier wins over the definition's default. Neither is
            // converted, and it is marked valid but unverified.
            if (!((ProjectDevice)deviceParameter.Device).OfflineValues.TryGetValue(parameter.Id, out object kept))
            {
                kept = definition.Default;
            }

            // The read reports an error only when there is neither a kept value nor a default.
            return kept == null
                ? new ParameterResult(parameter, null, string.Format(CultureInfo.InvariantCulture, "{0}: the device holds no value", parameter.Id))
                : new ParameterResult(parameter, new ParameterValue(parameter, kept, true, false), null);
        }

        public ReadOnlyCollection<IParameterResult> Read(IEnumerable<IParameter> parameters)
        {
            return new ReadOnlyCollection<IParameterResult>(parameters.Select(this.Read).ToList());
        }

        public IParameterValue CreateParameterValue(IParameter parameter, object value, object deviceValue = null)
        {
            // The value given wins; deviceValue is used only when value is null. Created values
            // are never marked verified.
            return ToValue(parameter, value ?? deviceValue, false);
        }

        public IParameterParseResult Parse(IParameter parameter, string text)
        {
            // Text that equals an allowed value's display text exactly picks that value; otherwise
            // the text is converted. With an entry "On", the text "On" yields its value, while
            // "on" goes through conversion.
            var allowed = (parameter.Option as IAllowedValueList)?.AllowedValues.FirstOrDefault(entry => entry.Value == text);
            IParameterValue value = allowed?.Key ?? this.CreateParameterValue(parameter, text);
            // An invalid value leaves the parse result without a value, so Successful is false.
            return new ParameterParseResult(value.IsValid ? value : null);
        }

        public IParameterResult Write(IParameterValue parameterValue)
        {
            IParameter parameter = parameterValue.Parameter;
            // Write access is checked before validity, so a read-only parameter reports that error
            // even for an invalid value.
            if (!parameter.Attributes.HasWriteAccess())
            {
                return new ParameterResult(parameter, parameterValue, string.Format(CultureInfo.InvariantCulture, "{0}: the parameter cannot be written", parameter.Id));
            }

            if (!parameterValue.IsValid)
            {
                return new ParameterResult(parameter, parameterValue, string.Format(CultureInfo.InvariantCulture, "{0}: {1} is not a valid value", parameter.Id, parameterValue.Value));
            }

            var deviceParameter = (DeviceParameter)parameter;
            IConnection connection = this.Items.GetOpenConnection(deviceParameter.Device);
            // Offline, the device value is kept in the project device and the same unverified
            // value is returned as a success.
            if (connection == null)
            {
                ((ProjectDevice)deviceParameter.Device).OfflineValues[parameter.Id] = parameterValue.DeviceValue;
                return new ParameterResult(parameter, parameterValue, null);
            }

            IResult<ParameterId, bool> written = this.Items.Write(connection, parameter.Id, DeviceItems.ItemDataTypeOf(deviceParameter.Definition.DataType), parameterValue.DeviceValue);
            // On success the result holds a new value marked verified; on error it keeps the value
            // that was to be written.
            return written.HasError
                ? new ParameterResult(parameter, parameterValue, written.ErrorObject)
                : new ParameterResult(parameter, new ParameterValue(parameter, parameterValue.Value, true, true), null);
        }

        public ReadOnlyCollection<IParameterResult> Write(IEnumerable<IParameterValue> parameterValues, ParameterValueDataSource dataSource)
        {
            // Every value is written in order with its own result, whether earlier writes failed
            // or not.
            return new ReadOnlyCollection<IParameterResult>(parameterValues.Select(this.Write).ToList());
        }

        /// <summary>The value in the parameter's data type; invalid where it cannot be converted or lies out of range.</summary>
        private static ParameterValue ToValue(IParameter parameter, object value, bool isVerified)
        {
            ParameterDefinition definition = ((DeviceParameter)parameter).Definition;
            try
            {
                // A converted value outside the definition's range stays converted but is marked
                // invalid.
                object converted = definition.Convert(value);
                return new ParameterValue(parameter, converted, definition.IsInRange(converted), isVerified);
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException || exception is ArgumentNullException)
            {
                // Only these four exception types turn into an invalid value holding the raw
                // input; any other exception propagates.
                return new ParameterValue(parameter, value, false, isVerified);
            }
        }

        private List<DeviceParameter> CreateParameters(IDevice device)
        {
            // The id type picks the class, so GetCodeParameter's cast succeeds for code ids. The
            // cast to the concrete module manager is what gives access to GetDescriptions.
            return ((DeviceModuleManager)this.DeviceModuleManager).GetDescriptions(device)
                .SelectMany(description => description.Parameters)
                .Select(definition => definition.Id is CodeId ? new CodeParameter(device, definition) : new DeviceParameter(device, definition))
                .ToList();
        }
    }
}
