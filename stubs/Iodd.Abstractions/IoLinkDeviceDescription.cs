// Stand-in for Iodd.Abstractions' IoLinkDeviceDescription: an IO-Link device's identity and variables, read from
// an XML element <IODevice VendorId DeviceId ProductName> with <Variable Index SubIndex Name AccessRights="ro|wo|rw">.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Iodd.Abstractions.VariableDescription;

namespace Iodd.Abstractions
{
    public class IoLinkDeviceDescription
    {
        private IoLinkDeviceDescription(XElement device)
        {
            this.VendorId = (int)device.Attribute("VendorId");
            this.DeviceId = (int)device.Attribute("DeviceId");
            this.ProductName = (string)device.Attribute("ProductName");
            this.Variables = device.Elements("Variable").Select(variable => new Variable(
                (int)variable.Attribute("Index"),
                (int?)variable.Attribute("SubIndex") ?? 0,
                (string)variable.Attribute("Name"),
                ParseAccessRights((string)variable.Attribute("AccessRights")))).ToList();
        }

        public int VendorId { get; }

        public int DeviceId { get; }

        public string ProductName { get; }

        public IList<Variable> Variables { get; }

        public static IoLinkDeviceDescription Load(XElement device)
        {
            return new IoLinkDeviceDescription(device);
        }

        private static AccessRights ParseAccessRights(string text)
        {
            return text == "wo" ? AccessRights.WriteOnly : text == "rw" ? AccessRights.ReadWrite : AccessRights.ReadOnly;
        }
    }
}
