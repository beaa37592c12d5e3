/*
 * Computes a 32-bit FNV-1a hash, XORing each byte before multiplying, and folds it to nBit bits.
 * The result is returned as two bytes.
 */
using System;

namespace Soltano.Driver.UsbHash
{
    public class FnvHash
    {
        // Fowler-Noll-Vo constants for a 32-bit hash size.
        private const uint FnvPrime = 16777619;
        private const uint FnvInitValue = 2166136261;
        private uint _hash;
        public FnvHash()
        {
            _hash = FnvInitValue;
        }
        internal byte[] HashCore(byte[] data, uint length, byte nBit)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            for (var i = 0; i < length; i++)
            {
                _hash ^= data[i];
                _hash *= FnvPrime;
            }
            // For nBit 16 the mask is 0xFFFF, so the top half is XORed into the bottom half. The
            // folded value stays in _hash for later calls.
            var mask = (1u << nBit) - 1;
            _hash = ((_hash >> nBit) ^ _hash) & mask;
            var arrayResult = new byte[2];
            Buffer.BlockCopy(BitConverter.GetBytes(_hash), 0, arrayResult, 0, 2);
            return arrayResult;
        }
    }
}
