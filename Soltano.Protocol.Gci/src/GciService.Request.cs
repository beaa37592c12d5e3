/*
 * Builds the outgoing GCI request frames: single parameter read and write, block read and write,
 * segment size, supported services and keep-alive. A single-parameter request starts as a GciFrame
 * with its service id, then GenerateSingleParRequHeader fills in the GCI data type, the converted
 * index and the subindex. A write then adds its value, either as frame data (strings, octet
 * strings, booleans) or packed into P3/P4 through the explicit-layout union. Block requests pack
 * fixed-size slots into one data array and store the parameter count in P1. On any error a
 * GenerateRqstRes holding only the error code is returned in place of a frame, and an abort is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// Gci service handling class containing generation of GCI service messages.
    /// </summary>
    public partial class GciService
    {
        #region Single Parameter GCI Request Generation ################################################################

        /// <summary>
        /// Generates a single GCI Parameter Read service request.
        /// </summary>
        /// <param name="parameter">Parameter to be read by GCI Parameter Read.</param>
        /// <returns>GCI Parameter Read request with state.</returns>
        public GenerateRqstRes GenerateParReadRqst(DrvParameter parameter)
        {
            // The frame only carries the service id here; every other header field is filled in by
            // GenerateSingleParRequHeader.
            var gciMsg = new GciFrame(GciSvcId.ParRD);
            var err = GenerateSingleParRequHeader(parameter, ref gciMsg);
            // The header fails only when the VT type has no GCI mapping; the caller then gets the
            // error code and no frame.
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort("GCI header", parameter, err, _logMask);
                return new GenerateRqstRes(err);
            }

            var res = new GenerateRqstRes(gciMsg);
            // The finished request bytes are logged before returning, with error code 0 because
            // this path has no failure left.
            _log.RNeop?.Neop("leave TX", res.Rqst(), 0, _logMask);
            return res;
        }

        #endregion Single Parameter GCI Request Generation

        #region Single Parameter GCI Request Generation ################################################################

        /// <summary>
        /// Generate a GCI Parameter Write service request.
        /// </summary>
        /// <param name="valuePerParameter">Parameter to be written by GCI Parameter Write plus its value to be written.</param>
        /// <param name="dataSlotSize">data slot size [Byte] of current project</param>
        /// <returns>GCI Parameter Write request with state.</returns>
        public GenerateRqstRes GenerateParWriteRqst(DrvWriteParameterRequest valuePerParameter, int dataSlotSize)
        {
            // The value object is cast according to parameter.DataType below, so its runtime type
            // must match that VT type.
            var gciMsg = new GciFrame(GciSvcId.ParWR);
            var parameter = valuePerParameter.Parameter;
            var value = valuePerParameter.Value;
            var err = GenerateSingleParRequHeader(parameter, ref gciMsg);
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort("GCI header", parameter, err, _logMask);
                return new GenerateRqstRes(err);
            }
            // Strings, octet strings and booleans go into the frame's data area; every other type
            // is packed into P3/P4 by GenerateNumericParWriteRqst.
            switch ((VTTypes) parameter.DataType)
            {
                case VTTypes.VISIBLE_STRING:
                    var text = value.ToString();
                    // The limit is checked against the character count, and exactly that many
                    // bytes are copied from the pointer. For example, "ABC" with a slot size of 2
                    // gives 3 > 2 and the request fails with WriteGtVTSgSz.
                    var length = text.Length;
                    if (length > dataSlotSize)
                    {
                        _log.ROn?.Abort("GCI segment size violation", length, dataSlotSize, LSD.WriteGtVTSgSz, _logMask);
                        return new GenerateRqstRes(LSD.WriteGtVTSgSz, LanrovelExtErrorClass.EcCrossTraffic);
                    }
                    var textBytes = new byte[length];
                    Marshal.Copy(DriverHelper.GetPtrFromString(text), textBytes, 0, length);
                    gciMsg.SetData(textBytes);
                    break;
                case VTTypes.OCTET_STRING:
                    // The direct cast throws InvalidCastException if the value is not a byte
                    // array.
                    var bytes = (byte[]) value;
                    if (bytes.Length > dataSlotSize)
                    {
                        _log.ROn?.Abort("GCI segment size violation", bytes.Length, dataSlotSize, LSD.WriteGtVTSgSz, _logMask);
                        return new GenerateRqstRes(LSD.WriteGtVTSgSz, LanrovelExtErrorClass.EcCrossTraffic);
                    }
                    gciMsg.SetData(bytes);
                    break;
                case VTTypes.BOOLEAN:
                    // A boolean is sent as a 16-bit word, which matches ConvertVtToGciDataType
                    // mapping BOOLEAN to Unsigned16: true becomes 0xFFFF (bytes FF FF) and false
                    // becomes 0x0000.
                    var d = BitConverter.GetBytes((ushort) ((bool) value ? 0xFFFF : 0));
                    gciMsg.SetData(d);
                    break;
                default:
                    // A DriverResult failure means the type is unsupported. Conversion exceptions
                    // are rethrown by the helper and are not caught here.
                    var conv = GenerateNumericParWriteRqst(parameter, value, ref gciMsg);
                    if (conv.Failed)
                    {
                        return new GenerateRqstRes(conv);
                    }
                    break;
            }
            var res = new GenerateRqstRes(gciMsg);
            // res.ErrorCode is logged with the bytes so that the trace shows the state of the
            // request being sent.
            _log.RNeop?.Neop("leave TX", res.Rqst(), res.ErrorCode, _logMask);
            return res;
        }

        /// <summary>
        /// Generates numeric Parameter Write request message.
        /// </summary>
        /// <param name="parameter">parameter to be written</param>
        /// <param name="value">value to be written</param>
        /// <param name="gciMsg">reference to GCI frame, where the result shall go to</param>
        /// <returns>result</returns>
        private DriverResult GenerateNumericParWriteRqst(DrvParameter parameter, object value, ref GciFrame gciMsg)
        {
            // Writes the numeric value into gciMsg.P3 and P4. Only the fields of the union that
            // belong to the target type are set.
            _log.RNeop?.Neop("enter", parameter.Id, parameter.DataType, _logMask);
            // Both dwords are zeroed first, so a 32-bit or smaller value always leaves P4 at 0.
            var p3p4 = new GciValueByP3P4Access {lowDwordP3 = 0, highDwordP4 = 0};
            try
            {
                switch ((VTTypes) parameter.DataType)
                {
                    case VTTypes.INT8:
                        // Convert.ToSByte throws OverflowException for out-of-range input, for
                        // example 200. The signed value is widened to 32 bits, so -1 gives P3 =
                        // 0xFFFFFFFF and P4 = 0.
                        p3p4.intVal = Convert.ToSByte(value);
                        _log.RNeop?.Neop("I1", parameter.Id, parameter.DataType, p3p4.intVal, _logMask);
                        break;
                    case VTTypes.INT16:
                        p3p4.intVal = Convert.ToInt16(value);
                        _log.RNeop?.Neop("I2", parameter.Id, parameter.DataType, p3p4.intVal, _logMask);
                        break;
                    case VTTypes.INT32:
                        p3p4.intVal = Convert.ToInt32(value);
                        _log.RNeop?.Neop("I4", parameter.Id, parameter.DataType, p3p4.intVal, _logMask);
                        break;
                    case VTTypes.UINT8:
                        // Unsigned values are zero-extended, so 200 gives P3 = 0x000000C8.
                        p3p4.uintVal = Convert.ToByte(value);
                        _log.RNeop?.Neop("U1", parameter.Id, parameter.DataType, p3p4.uintVal, _logMask);
                        break;
                    case VTTypes.UINT16:
                        p3p4.uintVal = Convert.ToUInt16(value);
                        _log.RNeop?.Neop("U2", parameter.Id, parameter.DataType, p3p4.uintVal, _logMask);
                        break;
                    case VTTypes.UINT32:
                        p3p4.uintVal = Convert.ToUInt32(value);
                        _log.RNeop?.Neop("U4", parameter.Id, parameter.DataType, p3p4.uintVal, _logMask);
                        break;
                    case VTTypes.FLOAT32:
                        p3p4.floatVal = Convert.ToSingle(value);
                        _log.RNeop?.Neop("R4", parameter.Id, parameter.DataType, p3p4.floatVal, _logMask);
                        break;
                    case VTTypes.INT64:
                        // A 64-bit value fills both dwords. On a little-endian host,
                        // 0x0000000100000002 gives P3 = 2 and P4 = 1.
                        p3p4.longVal = Convert.ToInt64(value);
                        _log.RNeop?.Neop("I8", parameter.Id, parameter.DataType, p3p4.longVal, _logMask);
                        break;
                    case VTTypes.UINT64:
                        p3p4.ulongVal = Convert.ToUInt64(value);
                        _log.RNeop?.Neop("U8", parameter.Id, parameter.DataType, p3p4.ulongVal, _logMask);
                        break;
                    case VTTypes.FLOAT64:
                        p3p4.doubleVal = Convert.ToDouble(value);
                        _log.RNeop?.Neop("R8", parameter.Id, parameter.DataType, p3p4.doubleVal, _logMask);
                        break;
                    default:
                        _log.ROn?.Abort("invalid data type", parameter.Id, parameter.DataType, LSD.WriteNotSupp, _logMask);
                        // This path handles only the ten numeric VT types; any other type reaching
                        // it ends with WriteNotSupp.
                        return new DriverResult(LSD.WriteNotSupp, LanrovelExtErrorClass.EcCrossTraffic);
                }
                // P3/P4 are copied only after a successful switch, so a failed conversion leaves
                // the frame's P3/P4 untouched.
                gciMsg.P3 = p3p4.lowDwordP3;
                gciMsg.P4 = p3p4.highDwordP4;
            }
            catch (Exception ex)
            {
                _log.ROn?.Abort("conversion failed", parameter.Id, parameter.DataType, ex.ToString(), ex.HResult, _logMask);
                // The exception is logged with its HResult and then rethrown, so it propagates
                // through GenerateParWriteRqst to that method's caller.
                throw;
            }
            _log.RNeop?.Neop(parameter.Id, parameter.DataType, gciMsg.P3, gciMsg.P4, _logMask);
            return new DriverResult();
        }

        /// <summary>
        /// change endian of source byte array
        /// </summary>
        /// <param name="source">byte array to be endian swapped</param>
        /// <returns>endian swapped array</returns>
        private byte[] SwapByteArray(IReadOnlyList<byte> source)
        {
            // Returns a new array with the bytes in reverse order, for example [1,2,3] becomes
            // [3,2,1]. An empty source gives an empty array because the loop never runs.
            var length = source.Count;
            _log.RNeop?.Neop("length", length, _logMask);
            var result = new byte[length];
            // src stays fixed at the last position while dest counts up, and each byte is read
            // from src - dest.
            for (int src = length - 1, dest = 0; dest <= src; dest++)
            {
                _log.RNeop?.Neop("swap", src - dest, "->", dest, _logMask);
                result[dest] = source[src - dest];
                _log.RNeop?.Neop("swapped", src - dest, source[src - dest], "->", dest, result[dest], _logMask);
            }
            return result;
        }

        #endregion Single Parameter GCI Request Generation

        #region Block Parameter GCI Request Generation #################################################################

        /// <summary>
        /// Generates a Parameter Write Block service request.
        /// </summary>
        /// <param name="valuesPerParameters">List of Parameters to be written incl. new parameter values.</param>
        /// <returns>Parameter Write Block request with state.</returns>
        public GenerateRqstRes GenerateParWriteBlockRqst(ICollection<DrvWriteParameterRequest> valuesPerParameters)
        {
            _log.RNeop?.Neop("enter", valuesPerParameters.Count, _logMask);
            // Each write slot takes 8 bytes, so 3 parameters need a 24-byte data area.
            var msgData = new byte[8 * valuesPerParameters.Count];
            var par = 0;
            foreach (var msgPayld in valuesPerParameters)
            {
                var parameter = msgPayld.Parameter;
                // CodeOrIndex passes the index through for index devices. Otherwise it returns
                // 24575 - index, so 4096 becomes 20479.
                var index = (ushort) CodeOrIndex(parameter.Index);
                var gciDataSlot = new GciParWriteBlockRequDataSlot(msgPayld, index);
                // The first slot that cannot be built aborts the whole block, and no partial
                // request is produced.
                if (gciDataSlot.Error == LSD.Good)
                {
                    // par is the byte offset into msgData; par / 8 is the zero-based slot number
                    // used in the logs.
                    Buffer.BlockCopy(gciDataSlot.SlotBytes, 0, msgData, par, 8);
                    // Values are logged in the standard log when it is released; otherwise they go
                    // to the detailed log together with index and size.
                    if (_log.StdReleased)
                        _log.Std(par / 8, parameter.Id, msgPayld.Value, _logMask, LogCat.Values);
                    else
                        _log.RNeop?.Neop(par / 8, parameter.Id, index, GetSizeByVt(parameter.DataType),
                            msgPayld.Value, _logMask, LogCat.Values);
                    par += 8;
                }
                else
                {
                    _log.ROn?.Abort("insert", par / 8, msgPayld.Parameter.Id, gciDataSlot.Error, _logMask);
                    return new GenerateRqstRes(gciDataSlot.Error, LanrovelExtErrorClass.EcCrossTraffic);
                }
            }

            var frame = new GciFrame(GciSvcId.ParWRBlk);
            // The parameter count is written as one byte into P1. CheckBlockResponseFrameHeader
            // later compares the response's count byte against the list size.
            frame.SetByteOfParameter(1, 0, (byte) valuesPerParameters.Count);
            frame.SetData(msgData);
            var res = new GenerateRqstRes(frame);
            _log.RNeop?.Neop("leave TX", res.Rqst(), res.ErrorCode, _logMask);
            return res;
        }

        /// <summary>
        /// Generate a Parameter Read Block service request.
        /// </summary>
        /// <param name="parameters">List of Parameter Values to read.</param>
        /// <returns>Parameter Read Block request with state.</returns>
        public GenerateRqstRes GenerateParReadBlockRqst(ICollection<DrvParameter> parameters)
        {
            _log.RNeop?.Neop("enter", parameters.Count, _logMask);
            // Read request slots are 4 bytes each. The response slots that
            // EvaluateParReadBlockResp walks are 8 bytes each, so the response is 28 + 8 × count
            // bytes long.
            var msgData = new byte[4 * parameters.Count];
            var par = 0;
            foreach (var parameter in parameters)
            {
                var index = (ushort) CodeOrIndex(parameter.Index);
                var gciDataSlot = new GciParReadBlockRequDataSlot(parameter, index);
                if (gciDataSlot.Error == LSD.Good)
                {
                    Buffer.BlockCopy(gciDataSlot.SlotBytes, 0, msgData, par, 4);
                    // par is advanced before the log call, so this log shows a one-based slot
                    // number, while the abort below shows the zero-based one.
                    par += 4;
                    _log.RNeop?.Neop("insert", par / 4, parameter.Id, index, 
                        GciService.GetSizeByVt(parameter.DataType), _logMask);
                }
                else
                {
                    _log.ROn?.Abort("insert", par / 4, parameter.Id, gciDataSlot.Error, _logMask);
                    return new GenerateRqstRes(gciDataSlot.Error, LanrovelExtErrorClass.EcCrossTraffic);
                }
            }

            var frame = new GciFrame(GciSvcId.ParRDBlk);
            // As with write block, the count goes into one byte of P1 and is checked against the
            // response.
            frame.SetByteOfParameter(1, 0, (byte) parameters.Count);
            frame.SetData(msgData);
            var res = new GenerateRqstRes(frame);
            _log.RNeop?.Neop("leave TX", res.Rqst(), res.ErrorCode, _logMask);
            return res;
        }

        #endregion Block Parameter GCI Request Generation

        #region GCI Services ###########################################################################################

        /// <summary>
        /// Generate a Get Segment Size service request.
        /// </summary>
        /// <returns>Get Segment Size request with state.</returns>
        public GenerateRqstRes GenerateGetSegmSizeRqst()
        {
            // The request carries only its service id. EvaluateGetSegmSizeResp reads the segment
            // size from P3 of a 28-byte response.
            _log.RNeop?.Neop("enter", _logMask);
            var res = new GenerateRqstRes(new GciFrame(GciSvcId.GetSegmSize));
            _log.RNeop?.Neop("leave TX", res.Rqst(), res.ErrorCode, _logMask);
            return res;
        }

        /// <summary>
        /// Generate a Get Supported Services service request.
        /// </summary>
        /// <returns>Parameter Supported Services request with state.</returns>
        public GenerateRqstRes GenerateGetSuppSvcRqst()
        {
            // Also has no parameters; EvaluateGetSuppSvcResp returns P1 to P4 of the response as
            // the list of supported services.
            _log.RNeop?.Neop("enter", _logMask);
            var res = new GenerateRqstRes(new GciFrame(GciSvcId.GetSuppSvc));
            _log.RNeop?.Neop("leave TX", res.Rqst(), res.ErrorCode, _logMask);
            return res;
        }

        /// <summary>
        /// Generate a Keep Alive service request.
        /// </summary>
        /// <returns>Parameter Read request of I1000 with state.</returns>
        public GenerateRqstRes GenerateKeepAliveRqst()
        {
            // Keep-alive is a plain Parameter Read of a fixed parameter, so its response is
            // checked like any other single read.
            return GenerateParReadRqst(new DrvParameter("I1000 for KeepAlive", 0u, 4096,
                                                        0, 3));
        }

        #endregion GCI Services

        #region Generic functions ######################################################################################

        /// <summary>
        /// Generate GCI Parameter Request Header for single parameter services.
        /// </summary>
        /// <param name="parameter">DrvParameter to generate GCI Header for.</param>
        /// <param name="gciMsg">Reference to write request GCI frame.</param>
        /// <returns>Result code, hopefully 0 for no error.</returns>
        private uint GenerateSingleParRequHeader(DrvParameter parameter, ref GciFrame gciMsg)
        {
            // The response check in CheckSingleResponseFrameHeader repeats this conversion to
            // compare the index echoed back in P1.
            var index = (ushort) CodeOrIndex(parameter.Index);
            _log.RNeop?.Neop("enter", parameter.Id, index, parameter.DataType, _logMask, LogCat.Values);

            // 255 is the error value that ConvertVtToGciDataType returns for every VT type it does
            // not map.
            var gciVt = ConvertVtToGciDataType(parameter.DataType);
            if (255 == gciVt)
            {
                _log.ROn?.Abort("VT type", parameter.DataType, LSD.WriteNotSupp, _logMask);
                return LSD.WriteNotSupp;
            }
            // The data type goes into byte 2 of P0, the index into the first ushort of P1 and the
            // subindex into byte 0 of P2. These are the fields that the response header check
            // reads back.
            gciMsg.SetByteOfParameter(0, 2, gciVt);
            gciMsg.SetUshortOfParameter(1, 0, index);
            gciMsg.SetByteOfParameter(2, 0, parameter.SubIndex);
            return GciErr.NoError;
        }

        #endregion Generic functions
    }
}
