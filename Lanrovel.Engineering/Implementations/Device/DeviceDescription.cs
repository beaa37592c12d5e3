/*
 * Parses one device or module description XML file into the objects the rest of the engine uses.
 * The constructor reads the root's attributes and child elements. Parameter elements become
 * ParameterDefinitions through ReadParameter, and Slot and SafetyOption elements become tuples and
 * host values. From these, plus the ObjectValuePattern, ParameterGroup and Error elements, it
 * builds the LXDDevice. Number parses every numeric attribute, and Value converts limits, defaults
 * and allowed values through the parameter's own definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lanrovel.Engineering.Lxd.Code;
using Lanrovel.Engineering.Lxd.Common;
using Lanrovel.Engineering.Lxd.Object;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;
using Lanrovel.Model.Device.Identification;
using LanrovelXmlDocument;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// The description of a device or module type, read from its XML file (format: README, "Device
    /// descriptions"): identity, parameters, error texts, parameter groups, slots and safety option.
    /// </summary>
    internal sealed class DeviceDescription : IDeviceDescription, IDeviceModuleDescription, IDeviceIdentity
    {
        private DeviceDescription(string filePath, XElement root)
        {
            this.FilePath = filePath;
            this.EncodedType = (string)root.Attribute("EncodedType");
            // Without a Name attribute, the encoded type is used as the display name.
            this.Name = (string)root.Attribute("Name") ?? this.EncodedType;
            this.Parameters = root.Elements("Parameter").Select(ReadParameter).ToList();
            // Missing attributes give null tuple members. A slot without a Module attribute is
            // made an empty slot by DeviceModuleManager.
            this.Slots = root.Elements("Slot").Select(slot => ((string)slot.Attribute("Name"), (string)slot.Attribute("Type"), (string)slot.Attribute("Module"))).ToList();
            // Host names must match HostApplication members, case included; an unknown or missing
            // Host makes Enum.Parse throw and fails the whole load.
            this.SafetyHosts = root.Elements("SafetyOption").Select(option => (HostApplication)Enum.Parse(typeof(HostApplication), (string)option.Attribute("Host"))).ToList();

            // A missing Version attribute is read as "0.0", and a missing pattern Index or
            // SubIndex counts as 0 through Number.
            var identification = new LXDLanrovelSoftwareIdentification(
                this.EncodedType,
                new Version((string)root.Attribute("Version") ?? "0.0"),
                root.Elements("ObjectValuePattern").Select(pattern => new LXDObjectValuePattern(Number(pattern, "Index"), Number(pattern, "SubIndex"), (string)pattern.Attribute("Pattern"))).ToList());
            var groups = root.Elements("ParameterGroup").Select(group => new LXDParameterGroup(
                (string)group.Attribute("Name"),
                group.Elements("Code").Select(code => new LXDCodeRef(Number(code, "Number"), Number(code, "SubCode"))).ToList())).ToList();
            // Objects come from grouping parameters on index: parameters at one index with
            // sub-indexes 1 and 2 become one object with sub-indexes [1, 2], marked as an array
            // when any of them is an array element. With no ParameterGroup element, the group list
            // is null rather than empty.
            this.Lxd = new LXDDevice(
                new LXDIdentity(identification, (string)root.Attribute("Family")),
                new LXDErrorList(root.Elements("Error").Select(error => new LXDError(Number(error, "Number"), (string)error.Attribute("Text"))).ToList()),
                new LXDObjectList(this.Parameters.GroupBy(parameter => parameter.Id.Index).Select(entries => new LXDObject(
                    entries.Key, entries.Select(parameter => parameter.Id.SubIndex).ToList(), entries.Any(parameter => parameter.IsArrayElement)))),
                groups.Count == 0 ? null : new LXDParameterGroupList(groups));
        }

        public string FilePath { get; }

        public string EncodedType { get; }

        public string Name { get; }

        public IDeviceIdentity Identity => this;

        public LXDDevice Lxd { get; }

        public IList<ParameterDefinition> Parameters { get; }

        /// <summary>The slots: name, type of module they take, and the encoded type of the module in them (null when empty).</summary>
        public IList<(string Name, string Type, string Module)> Slots { get; }

        /// <summary>The host applications that edit the parameters of the type's safety option.</summary>
        public IList<HostApplication> SafetyHosts { get; }

        public static DeviceDescription Load(string filePath)
        {
            // XDocument.Load throws on a missing or malformed file, and the exception reaches the
            // caller of Find.
            return new DeviceDescription(filePath, XDocument.Load(filePath).Root);
        }

        private static ParameterDefinition ReadParameter(XElement element)
        {
            // Attributes is a whitespace-separated list such as "Write Setting"; splitting on null
            // separators splits on any white space and drops empty pieces.
            string[] attributes = ((string)element.Attribute("Attributes") ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var definition = new ParameterDefinition
            {
                Id = element.Attribute("Code") != null
                    ? new CodeId(Number(element, "Code"), Number(element, "SubCode"))
                    : (ParameterId)new IndexId(Number(element, "Index"), Number(element, "SubIndex")),
                Name = (string)element.Attribute("Name"),
                DataType = Type.GetType("System." + (string)element.Attribute("Type"), true),
                Attributes = new ParameterAttributes(attributes.Contains("Write"), attributes.Contains("Downloadable"), attributes.Contains("Setting")),
                IsArrayElement = (bool?)element.Attribute("Array") ?? false,
            };
            // Set after the initializer, so Convert works on a definition whose DataType is
            // already filled in.
            definition.Minimum = Value(definition, element, "Min");
            definition.Maximum = Value(definition, element, "Max");
            definition.Default = Value(definition, element, "Default");
            foreach (XElement allowed in element.Elements("Value"))
            {
                // Each Value child gives one allowed value: its Number, converted like the limits,
                // paired with its Text.
                definition.AllowedValues.Add(new KeyValuePair<object, string>(Value(definition, allowed, "Number"), (string)allowed.Attribute("Text")));
            }

            return definition;
        }

        private static object Value(ParameterDefinition definition, XElement element, string name)
        {
            var text = (string)element.Attribute(name);
            // A missing attribute stays null instead of being converted.
            return text == null ? null : definition.Convert(text);
        }

        /// <summary>A number attribute, decimal or 0x-hex; 0 where it is missing.</summary>
        private static int Number(XElement element, string name)
        {
            // "0x1F" or "0X1F" gives 31, "12" gives 12, and a missing attribute gives 0; text that
            // is not a number makes int.Parse throw.
            var text = (string)element.Attribute(name) ?? "0";
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
