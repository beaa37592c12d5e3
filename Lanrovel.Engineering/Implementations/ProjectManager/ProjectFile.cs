using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>
    /// The project file: XML, a Device element per device with its encoded type, and in it a Value
    /// element per value kept in the project (Index, SubIndex, the value's .NET type and its text in
    /// the invariant culture). Values that are no single value (arrays) are not kept in the file.
    /// </summary>
    internal static class ProjectFile
    {
        public static void Write(string fileName, IEnumerable<ProjectDevice> devices)
        {
            new XElement(
                "Project",
                devices.Select(device => new XElement(
                    "Device",
                    new XAttribute("EncodedType", device.EncodedType),
                    device.OfflineValues.Where(kept => kept.Value is IConvertible).Select(kept => new XElement(
                        "Value",
                        new XAttribute("Index", kept.Key.Index),
                        new XAttribute("SubIndex", kept.Key.SubIndex),
                        new XAttribute("Type", kept.Value.GetType().FullName),
                        Convert.ToString(kept.Value, CultureInfo.InvariantCulture))))))
                .Save(fileName);
        }

        /// <summary>The devices of the file with their kept values; they are not devices of the project.</summary>
        public static List<ProjectDevice> Read(string fileName)
        {
            var devices = new List<ProjectDevice>();
            XElement project = XElement.Load(fileName);
            if (project.Name != "Project")
            {
                throw new InvalidDataException(fileName + " is no project file");
            }

            foreach (XElement element in project.Elements("Device"))
            {
                var device = new ProjectDevice((string)element.Attribute("EncodedType"));
                foreach (XElement value in element.Elements("Value"))
                {
                    var id = new IndexId((int)value.Attribute("Index"), (int)value.Attribute("SubIndex"));
                    device.OfflineValues[id] = Convert.ChangeType(value.Value, Type.GetType((string)value.Attribute("Type"), true), CultureInfo.InvariantCulture);
                }

                devices.Add(device);
            }

            return devices;
        }
    }
}
