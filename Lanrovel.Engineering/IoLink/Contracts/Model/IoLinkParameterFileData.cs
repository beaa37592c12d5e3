using System.Collections.Generic;

namespace Lanrovel.Engineering.IoLink.Contracts.Model
{
    /// <summary>The parameter values a device application holds for the IO-Link device on one port.</summary>
    public class IoLinkParameterFileData
    {
        private readonly IDictionary<string, string> names;
        private readonly string productName;

        /// <param name="names">The device's name by two-letter language code.</param>
        public IoLinkParameterFileData(int vendorId, int deviceId, string productName, IDictionary<string, string> names, IList<IoLinkParameterValue> parameterValues)
        {
            this.VendorId = vendorId;
            this.DeviceId = deviceId;
            this.productName = productName;
            this.names = names;
            this.ParameterValues = parameterValues;
        }

        public int VendorId { get; }

        public int DeviceId { get; }

        public IList<IoLinkParameterValue> ParameterValues { get; }

        /// <summary>The device's name in the language; its product name where the file has none in it.</summary>
        public string GetDeviceName(string language)
        {
            return this.names.TryGetValue(language, out string name) ? name : this.productName;
        }
    }
}
