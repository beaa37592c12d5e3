using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>
    /// The parameters of each device, from its description and those of the modules in its slots.
    /// Values are read from and written to the device while it has an open connection, else kept
    /// with the device (a parameter nothing has written yet reads as its default).
    /// </summary>
    internal sealed class ParameterManager : ICodeParameterManager, IIndexParameterManager
    {
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, List<DeviceParameter>> parameters = new System.Runtime.CompilerServices.ConditionalWeakTable<IDevice, List<DeviceParameter>>();

        [Dependency]
        public IDeviceModuleManager DeviceModuleManager { get; set; }

        public IParameter GetParameter(IDevice device, ParameterId parameterId)
        {
            return this.parameters.GetValue(device, this.CreateParameters).FirstOrDefault(parameter => parameter.Id == parameterId);
        }

        public ICodeParameter GetCodeParameter(IDevice device, int code, int subCode)
        {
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
            object value = null;
            if (!((deviceParameter.Device as ProjectDevice)?.OfflineValues.TryGetValue(parameter.Id, out value) ?? false))
            {
                value = deviceParameter.Definition.Default;
            }

            return value == null
                ? new ParameterResult(parameter, null, string.Format(CultureInfo.InvariantCulture, "{0}: the device holds no value", parameter.Id))
                : new ParameterResult(parameter, new ParameterValue(parameter, value, true, false), null);
        }

        public ReadOnlyCollection<IParameterResult> Read(IEnumerable<IParameter> parameters)
        {
            return new ReadOnlyCollection<IParameterResult>(parameters.Select(this.Read).ToList());
        }

        public IParameterValue CreateParameterValue(IParameter parameter, object value, object deviceValue = null)
        {
            ParameterDefinition definition = ((DeviceParameter)parameter).Definition;
            object given = value ?? deviceValue;
            try
            {
                object converted = definition.Convert(given);
                return new ParameterValue(parameter, converted, definition.IsInRange(converted), false);
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException || exception is ArgumentNullException)
            {
                return new ParameterValue(parameter, given, false, false);
            }
        }

        public IParameterParseResult Parse(IParameter parameter, string text)
        {
            var allowed = (parameter.Option as IAllowedValueList)?.AllowedValues.FirstOrDefault(entry => entry.Value == text);
            IParameterValue value = allowed?.Key ?? this.CreateParameterValue(parameter, text);
            return new ParameterParseResult(value.IsValid ? value : null);
        }

        public IParameterResult Write(IParameterValue parameterValue)
        {
            IParameter parameter = parameterValue.Parameter;
            if (!parameter.Attributes.HasWriteAccess())
            {
                return new ParameterResult(parameter, parameterValue, string.Format(CultureInfo.InvariantCulture, "{0}: the parameter cannot be written", parameter.Id));
            }

            if (!parameterValue.IsValid)
            {
                return new ParameterResult(parameter, parameterValue, string.Format(CultureInfo.InvariantCulture, "{0}: {1} is not a valid value", parameter.Id, parameterValue.Value));
            }

            ((ProjectDevice)((DeviceParameter)parameter).Device).OfflineValues[parameter.Id] = parameterValue.DeviceValue;
            return new ParameterResult(parameter, parameterValue, null);
        }

        public ReadOnlyCollection<IParameterResult> Write(IEnumerable<IParameterValue> parameterValues, ParameterValueDataSource dataSource)
        {
            return new ReadOnlyCollection<IParameterResult>(parameterValues.Select(this.Write).ToList());
        }

        private List<DeviceParameter> CreateParameters(IDevice device)
        {
            return ((DeviceModuleManager)this.DeviceModuleManager).GetDescriptions(device)
                .SelectMany(description => description.Parameters)
                .Select(definition => definition.Id is CodeId ? new CodeParameter(device, definition) : new DeviceParameter(device, definition))
                .ToList();
        }
    }
}
