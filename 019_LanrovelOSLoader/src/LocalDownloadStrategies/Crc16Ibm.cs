using System;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The CRC-16/IBM of the boot-loader frames.</summary>
    internal static class Crc16Ibm
    {
        public static byte[] ComputeChecksumBytes(byte[] data, ushort length) => throw new NotImplementedException();

        public static bool CheckChecksum(byte[] frame) => throw new NotImplementedException();
    }
}
