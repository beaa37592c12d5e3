using Soltano.Protocol.Gci;

namespace Soltano.Driver.Common.Gci
{
    /// <summary> Segment size and supported services of a device's GCI connection. </summary>
    public class GciProperties
    {
        public uint SegmSize { get; }
        public SupportedServices SuppSvc { get; }

        /// <summary> the safe default size, no block services </summary>
        public GciProperties() : this(GciConstants.CSafeDefaultSegmSize, new SupportedServices(false, false, false, false, false, false)) { }

        public GciProperties(uint segmSize, SupportedServices suppSvc)
        {
            SegmSize = segmSize;
            SuppSvc = suppSvc;
        }

        public GciProperties(GciProperties gciProperties) : this(gciProperties.SegmSize, gciProperties.SuppSvc) { }
    }
}
