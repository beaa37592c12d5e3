using System;
using System.Runtime.CompilerServices;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// Helper functions for GCI service class.
    /// </summary>
    public partial class GciService
    {
        #region Data Types Conversion Helper ###########################################################################

        /// <summary>
        /// Convert VT data type to GCI data type.
        /// </summary>
        /// <param name="dataType">VT data type to be converted.</param>
        /// <returns>GCI data type.</returns>
        private static byte ConvertVtToGciDataType(ushort dataType)
        {
            // 0xFF marks an unmapped type; GenerateSingleParRequHeader compares the result against
            // 255, so both values must stay equal.
            const byte error = 0xFF;

            switch ((VTTypes) dataType)
            {
                case VTTypes.INT8: return (byte) GciTypes.Integer8;
                case VTTypes.INT16: return (byte) GciTypes.Integer16;
                case VTTypes.INT32: return (byte) GciTypes.Integer32;
                case VTTypes.INT64: return (byte) GciTypes.Integer64;
                case VTTypes.UINT8: return (byte) GciTypes.Unsigned8;
                case VTTypes.UINT16: return (byte) GciTypes.Unsigned16;
                case VTTypes.UINT32: return (byte) GciTypes.Unsigned32;
                case VTTypes.UINT64: return (byte) GciTypes.Unsigned64;
                case VTTypes.FLOAT32: return (byte) GciTypes.FloatingPoint;
                case VTTypes.FLOAT64: return (byte) GciTypes.FloatingPoint64;
                case VTTypes.VISIBLE_STRING: return (byte) GciTypes.VisibleString;
                case VTTypes.OCTET_STRING: return (byte) GciTypes.OctetString;
                // Boolean travels as a 16-bit value on the wire, matching the 0xFFFF or 0 word
                // written in GenerateParWriteRqst.
                case VTTypes.BOOLEAN: return (byte) GciTypes.Unsigned16;
                default: return error;
            }
        }

        /// <summary>
        /// Get value size in byte by its VT
        /// </summary>
        /// <param name="dataType">VT of value type</param>
        /// <returns>size in byte</returns>
        public static byte GetSizeByVt(ushort dataType)
        {
            switch ((VTTypes) dataType)
            {
                case VTTypes.INT8:
                case VTTypes.UINT8: return 1;
                case VTTypes.INT16:
                case VTTypes.UINT16: return 2;
                case VTTypes.INT32:
                case VTTypes.UINT32:
                case VTTypes.FLOAT32: return 4;
                case VTTypes.INT64:
                case VTTypes.UINT64:
                case VTTypes.FLOAT64: return 8;
                // Boolean is reported as one byte here although the wire type is 16 bit; block
                // read responses compare their slot size against this value.
                case VTTypes.BOOLEAN: return 1;
                // Strings and unknown types give 0, so block slot size checks fail for them.
                default: return 0;
            }
        }

        /// <summary>
        /// Convert code to index for GCI 1 or vice versa
        /// </summary>
        /// <param name="index">code or index to be converted</param>
        /// <returns>index or code</returns>
        private int CodeOrIndex(ushort index)
        {
            try
            {
                // Devices without index addressing use a code mirrored around 24575, for example
                // index 100 becomes 24475; the same formula converts both ways.
                return SuppSvc.IsIdxDevice ? index : (24575 - index);
            }
            catch (Exception ex)
            {
                // While SuppSvc is not yet set, the value passes through unchanged, so index
                // addressing is assumed until supported services are known.
                return index;
            }
        }

        #endregion Data Types Conversion Helper

        #region Error Handling Helper ##################################################################################

        /// <summary>
        /// Check of common response error.
        /// </summary>
        /// <param name="msg">GCI frame.</param>
        /// <param name="method">caller method (autom.)</param>
        /// <returns>Status: 0x0 = no error, else error.</returns>
        private uint CheckRespErr(GciFrame msg, [CallerMemberName] string method = "")
        {
            // The P0 state is checked first; a nonzero state is returned as the error.
            if (msg.State != GciErr.NoError)
            {
                _log.ROn?.Error(method, "P0", msg.State, _logMask);
                return msg.State;
            }
            // Bit 0x40 of GMQ flags an error even when P0 is zero; as P0 holds no code then, the
            // general failure is returned.
            if ((msg.Gmq & 0x40) != 0)
            {
                _log.ROn?.Error(method, "GMQ", msg.Gmq, msg.State, _logMask);
                return LSD.WriteGenFail;
            }
            return GciErr.NoError;
        }

        #endregion Error Handling Helper

        #region file internal helpers ##################################################################################

        /// <summary>
        /// provide the size in bit for a GCI data type
        /// </summary>
        /// <param name="type">GCI data type</param>
        /// <returns>size in bit</returns>
        private static uint GetSizeByGciType(byte type)
        {
            // Sizes are in bits, unlike GetSizeByVt which gives bytes; unknown types give 0.
            switch ((GciTypes)type)
            {
                case GciTypes.Integer8:
                case GciTypes.Unsigned8:
                case GciTypes.Bitfield8:
                    return 8;
                case GciTypes.Integer16:
                case GciTypes.Unsigned16:
                case GciTypes.Bitfield16:
                case GciTypes.Fixpoint16:
                    return 16;
                case GciTypes.Integer32:
                case GciTypes.Unsigned32:
                case GciTypes.FloatingPoint:
                case GciTypes.Bitfield32:
                case GciTypes.Fixpoint32:
                    return 32;
                case GciTypes.Integer64:
                case GciTypes.Unsigned64:
                case GciTypes.FloatingPoint64:
                    return 64;
                default:
                    return 0;
            }
        }

        #endregion file internal helpers
    }
}
