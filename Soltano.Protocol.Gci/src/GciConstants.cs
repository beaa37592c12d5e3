namespace Soltano.Protocol.Gci
{
    public static class GciConstants
    {
        /// <summary> segment size every device supports, used until the device tells its own </summary>
        public const uint CSafeDefaultSegmSize = 128;
    }
}
