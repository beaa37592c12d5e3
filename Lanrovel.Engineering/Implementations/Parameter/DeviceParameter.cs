/*
 * Binds a parameter definition to one device and derives the parameter's Option from the
 * definition's allowed values or limits.
 */
using System.Linq;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Implementations.Device;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>A parameter of one device, after its description.</summary>
    internal class DeviceParameter : IParameter
    {
        public DeviceParameter(IDevice device, ParameterDefinition definition)
        {
            this.Device = device;
            this.Definition = definition;
            // An allowed value list takes precedence over minimum and maximum; each allowed value
            // becomes a valid, unverified value of this parameter, paired with its display text.
            if (definition.AllowedValues.Count > 0)
            {
                this.Option = new AllowedValueList(definition.AllowedValues.Select(allowed => new System.Collections.Generic.KeyValuePair<IParameterValue, string>(
                    new ParameterValue(this, allowed.Key, true, false), allowed.Value)).ToList());
            }
            else if (definition.Minimum != null || definition.Maximum != null)
            {
                // Only the maximum is carried, as the high limit; with only a minimum defined the
                // high limit is null. Without allowed values or limits, Option stays null.
                this.Option = new LinearValue(definition.Maximum == null ? null : new ParameterValue(this, definition.Maximum, true, false));
            }
        }

        public IDevice Device { get; }

        public ParameterDefinition Definition { get; }

        public ParameterId Id => this.Definition.Id;

        /// <summary>
        /// Falls back to the id text when the definition has no name.
        /// </summary>
        public string FullName => this.Definition.Name ?? this.Id.IdString;

        public ParameterAttributes Attributes => this.Definition.Attributes;

        public object Option { get; }

        public override string ToString()
        {
            return this.Id.IdString;
        }
    }
}
