/*
 * Holds what identifies a device behind an Ethernet NRT link: its MAC, the GCI segment size and
 * supported services inherited from GciProperties, and a DeviceInfo. The parameterless constructor
 * yields an empty set whose MAC is None, so Valid reports it as unusable.
 */
using Soltano.Driver.Common;
using Soltano.Driver.Common.Gci;
using Soltano.Protocol.Gci;
using Soltano.Protocol.Ip;
using System.Net.NetworkInformation;

namespace Soltano.Driver.EthernetNrt
{
    public class EthernetNrtProperties : GciProperties
    {
        public DeviceInfo DeviceInfo;
        public PhysicalAddress Mac { get; }

        public bool ReadMac { get; set; } = true; // <== default

        public EthernetNrtProperties()
        {
            Mac = PhysicalAddress.None;
        }

        public EthernetNrtProperties(
            PhysicalAddress mac,
            uint segmSize,
            SupportedServices suppSvc,
            DeviceInfo deviceInfo)
            : base(segmSize, suppSvc)
        {
            Mac = mac;
            DeviceInfo = deviceInfo;
        }

        public EthernetNrtProperties(
            PhysicalAddress mac,
            GciProperties gciProperties,
            DeviceInfo deviceInfo)
            : base(gciProperties)
        {
            Mac = mac;
            DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Compares MAC, segment size and supported services only; DeviceInfo plays no part in
        /// equality.
        /// </summary>
        public bool Equals(EthernetNrtProperties nrtProps)
        {
            return Mac.Equals(nrtProps.Mac) && SegmSize == nrtProps.SegmSize && SuppSvc.Equals(nrtProps.SuppSvc);
        }

        /// <summary>
        /// True only when a real MAC is present, that is, neither None nor the marker the ARP read
        /// returns when no address was found.
        /// </summary>
        public bool Valid =>
            !Equals(Mac, PhysicalAddress.None) &&
            !Equals(Mac, IpHelper.InvalidMacAddressFromArp);
    }
}
