namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// The CRC-16/IBM of the boot-loader frames: polynomial 0x8005 taken bit-reversed (0xA001),
    /// start value 0, sent low byte first after the bytes it covers.
    /// </summary>
    internal static class Crc16Ibm
    {
        /// <summary>The CRC of the first <paramref name="length"/> bytes, low byte first.</summary>
        public static byte[] ComputeChecksumBytes(byte[] data, ushort length)
        {
            ushort crc = 0;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        /// <summary>Whether the last two bytes of the frame are the CRC of the bytes before them.</summary>
        public static bool CheckChecksum(byte[] frame)
        {
            if (frame.Length < 2)
            {
                return false;
            }

            byte[] crc = ComputeChecksumBytes(frame, (ushort)(frame.Length - 2));
            return crc[0] == frame[frame.Length - 2] && crc[1] == frame[frame.Length - 1];
        }
    }
}
