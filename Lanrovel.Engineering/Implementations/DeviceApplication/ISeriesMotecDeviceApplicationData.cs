/*
 * Reads the IO-Link port files of a device application and decides whether the drive's
 * IO_LINK_DATA file must be made again. For each file named "Port" plus a number, it parses the
 * XML and loads the IO-Link device description. It then resolves each Variable that has a Value
 * against that description and files the description and the parameter data under the port number.
 * It returns true when IO_LINK_DATA is absent or older than the newest port file. Either way, the
 * two out dictionaries, sorted by port, hold what was read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Iodd.Abstractions;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.DeviceApplication.Contracts.Services;
using Lanrovel.Engineering.IoLink.Contracts.Model;
using Lanrovel.Model.Device;
using Xceed.FileSystem;

namespace Lanrovel.Implementations.DeviceApplication
{
    /// <summary>
    /// The IO-Link content of a device application: a file "Port&lt;n&gt;" for each port n that has a
    /// device to parameterise (its description, names and values, see README), and IO_LINK_DATA, the file
    /// the drive itself keeps of them.
    /// </summary>
    internal sealed class ISeriesMotecDeviceApplicationData : IISeriesMotecDeviceApplicationDataService
    {
        private const string PortFilePrefix = "Port";
        private const string IoLinkDataFile = "IO_LINK_DATA";

        public bool IoLinkDataFileIsMissingOrDirty(IDevice device, IApplicationDataFile applicationDataFile, out SortedDictionary<int, IoLinkParameterFileData> parameterFileDataSet, out SortedDictionary<int, IoLinkDeviceDescription> deviceDescriptionSet)
        {
            // The out values are set before anything else, so callers get empty dictionaries even
            // when there is no application data file.
            parameterFileDataSet = new SortedDictionary<int, IoLinkParameterFileData>();
            deviceDescriptionSet = new SortedDictionary<int, IoLinkDeviceDescription>();
            IEnumerable<AbstractFile> files = applicationDataFile?.ApplicationDataAbstractFiles ?? Enumerable.Empty<AbstractFile>();
            // Starting at MinValue means that with no port files an existing IO_LINK_DATA is never
            // older, so it counts as up to date.
            DateTime newestPortFile = DateTime.MinValue;
            foreach (AbstractFile file in files.Where(file => file.Name.StartsWith(PortFilePrefix, StringComparison.Ordinal)))
            {
                // NumberStyles.None takes digits only: "Port2" gives port 2, while "Port",
                // "Port-1" and "Port 2" are skipped.
                if (!int.TryParse(file.Name.Substring(PortFilePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int terminal))
                {
                    continue;
                }

                XElement port;
                using (var content = file.OpenRead())
                {
                    // The stream is closed before the rest runs; a malformed file throws out of
                    // the method.
                    port = XDocument.Load(content).Root;
                }

                IoLinkDeviceDescription description = IoLinkDeviceDescription.Load(port);
                // Each value finds its variable by Index and optional SubIndex (0 when absent);
                // First throws if the description has no such variable, and the hex text becomes
                // the raw bytes.
                var values = port.Elements("Variable").Where(variable => variable.Attribute("Value") != null)
                    .Select(variable => new IoLinkParameterValue(
                        description.Variables.First(known => known.Index == (int)variable.Attribute("Index") && known.SubIndex == ((int?)variable.Attribute("SubIndex") ?? 0)),
                        HexToBytes((string)variable.Attribute("Value")))).ToList();
                // Names are keyed by Language; two Name elements with the same language make
                // ToDictionary throw.
                var names = port.Elements("Name").ToDictionary(name => (string)name.Attribute("Language"), name => name.Value);
                // A second file with the same port number, such as "Port02" beside "Port2",
                // overwrites the first in both dictionaries.
                deviceDescriptionSet[terminal] = description;
                parameterFileDataSet[terminal] = new IoLinkParameterFileData(description.VendorId, description.DeviceId, description.ProductName, names, values);
                newestPortFile = file.LastWriteDateTime > newestPortFile ? file.LastWriteDateTime : newestPortFile;
            }

            AbstractFile ioLinkData = files.FirstOrDefault(file => file.Name == IoLinkDataFile);
            // Equal times count as up to date; only strictly older data counts as dirty.
            return ioLinkData == null || ioLinkData.LastWriteDateTime < newestPortFile;
        }

        private static byte[] HexToBytes(string hex)
        {
            // Reads hex.Length / 2 two-digit pairs: "0A1F" gives {0x0A, 0x1F}, that is {10, 31}.
            return Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
