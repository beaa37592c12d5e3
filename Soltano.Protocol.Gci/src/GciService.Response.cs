using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// Gci service handling class containing evaluation of GCI service responses.
    /// </summary>
    public partial class GciService
    {
        #region Single Parameter GCI Response Evaluation ################################################################

        /// <summary>
        /// Evaluate a single GCI Parameter Read service response.
        /// </summary>
        /// <param name="resp">Byte Array containing the Parameter Read Response.</param>
        /// <param name="parameter">Parameter to be read by GCI Parameter Read.</param>
        /// <returns>Parameter Read response with state.</returns>
        public DrvReadParameterResult EvaluateParReadResp(byte[] resp, DrvParameter parameter)
        {
            if (resp == null)
            {
                _log.RNeop?.Neop("skip, empty Resp", _logMask);
                return new DrvReadParameterResult(parameter, LSD.Timeout);
            }

            _log.RNeop?.Neop("enter RX", resp, _logMask);

            // 28 bytes is the smallest complete frame; shorter replies are rejected before a frame
            // is parsed.
            if (resp.Length < 28)
            {
                _log.ROn?.Abort("resp size", parameter.Id, 28, resp.Length, LSD.WriteGtVTSgSz, _logMask);
                return new DrvReadParameterResult(parameter, LSD.WriteGtVTSgSz,
                                                      LanrovelExtErrorClass.EcCrossTraffic);
            }

            var gciMsg = new GciFrame(resp);
            var err = CheckSingleResponseFrameHeader(gciMsg, parameter);
            if (SoltanoErr.IsError(err))
            {
                var res = new DrvReadParameterResult(parameter, err, LanrovelExtErrorClass.EcCrossTraffic);
                _log.ROn?.Error("resp header", parameter.Id, res.ErrorCode, res.Success, _logMask);
                // Comment already present; any header mismatch returns before a value is decoded.
                return res; // non-matching GCI message or command error
            }

            var result = GetValueFromParReadResp(parameter, gciMsg);
            _log.RStd?.Std("leave", parameter.Id, result.Value, 0u, _logMask, LogCat.Values);
            return result;
        }

        /// <summary>
        /// Evaluate a single GCI Parameter Write service response.
        /// </summary>
        /// <param name="resp">Byte Array containing the Parameter Write Response.</param>
        /// <param name="parameter">Parameter to be written by GCI Parameter Write.</param>
        /// <returns>Parameter Write response with state.</returns>
        public DrvWriteParameterResult EvaluateParWriteResp(byte[] resp, DrvParameter parameter)
        {
            _log.RNeop?.Neop("enter RX", resp, _logMask);
            var gciMsg = new GciFrame(resp);
            // Replies to the connection watchdog parameter skip header validation and always count
            // as success.
            if (parameter.Index != LSD.SoltanoConIdx) // watchdog keep alive message is not the right format
            {
                var headerValid = CheckSingleResponseFrameHeader(gciMsg, parameter);
                if (SoltanoErr.IsError(headerValid))
                { // non-matching GCI message or command error
                    _log.ROn?.Abort("resp header", headerValid, _logMask);
                    return new DrvWriteParameterResult(
                        parameter, headerValid, LanrovelExtErrorClass.EcCrossTraffic);
                }
            }
            _log.RNeop?.Neop("leave", parameter.Id, gciMsg.State, _logMask);
            return new DrvWriteParameterResult(parameter);
        }

        #endregion Single Parameter GCI Response Evaluation

        #region Block Parameter GCI Response Evaluation ################################################################

        /// <summary>
        /// Evaluate a Parameter Write Block service response.
        /// </summary>
        /// <param name="resp">Byte Array containing the Parameter Write Block Response.</param>
        /// <param name="valuesPerParameters">List of Parameters to be written incl. new parameter values.</param>
        /// <param name="parent">protocol to resend failed requests</param>
        /// <returns>Parameter Write Block response with state.</returns>
        public DrvWriteParametersResult EvaluateParWriteBlockResp(byte[] resp,
            ICollection<DrvWriteParameterRequest> valuesPerParameters, ProtocolGci parent)
        {
            _log.RNeop?.Neop("enter RX", resp, valuesPerParameters.Count, _logMask);

            // A null reply throws here, unlike the read variants which report a timeout.
            if (resp.Length < 28)
            {
                _log.ROn?.Abort("resp size", 28, resp.Length, LSD.WriteGtVTSgSz, _logMask);
                return new DrvWriteParametersResult(valuesPerParameters, LSD.WriteGtVTSgSz);
            }

            var gciMsg = new GciFrame(resp);
            var err = CheckBlockResponseFrameHeader(
                resp.Length, gciMsg, valuesPerParameters.Count, GciSvcId.ParWRBlk);
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort("resp header", err, _logMask);
                return new DrvWriteParametersResult(
                    valuesPerParameters, err, LanrovelExtErrorClass.EcCrossTraffic);
            }

            var respSlots = gciMsg.GetData();
            var result = new Collection<DrvWriteParameterResult>();
            var par = 0;
            var slot8Byte = new byte[8];
            foreach (var parameterPair in valuesPerParameters)
            {
                var parameter = parameterPair.Parameter;
                // Response slots are 8 bytes each and are matched to the requests in order.
                Buffer.BlockCopy(respSlots, par, slot8Byte, 0, 8);
                var gciDataSlot = new GciParReadBlockRespDataSlot(slot8Byte);
                err = CheckSingleRespParameterInfoAndError(parameter, par / 8, gciDataSlot);
                if (SoltanoErr.IsError(err))
                {
                    // Errors other than device parameter errors are retried as single writes
                    // through the parent protocol; the single result replaces the slot result.
                    if (!GciErr.IsDeviceParameterError(err))
                    { // slot error, reason not parameter for device, possibly an unrecongnized format, kick off single request
                        _log.ROn?.Error("repeat by GCI_WRITE on GCI_WRITE_BLOCK error", (par / 8), parameter.Id, err, _logMask);
                        var singleResult = parent.HandleWriteParameter(parameterPair);
                        if (singleResult.Success)
                            _log.RNeop?.Neop("success", (par / 8), parameter.Id, parameterPair.Value, _logMask, LogCat.Values);
                        else
                            _log.ROn?.Error("parameter", (par / 8), parameter.Id, err, _logMask);

                        result.Add(singleResult);
                    }
                    else // parameter (axis to be addressed) or function (not existing for device) error -> write single request is of no use
                    {
                        _log.ROn?.Error("parameter", (par / 8), parameter.Id, err, _logMask);
                        result.Add(new DrvWriteParameterResult(parameter, err, LanrovelExtErrorClass.EcCrossTraffic));
                    }
                }
                else
                {
                    _log.RNeop?.Neop("success", (par / 8), parameter.Id, parameterPair.Value, _logMask, LogCat.Values);
                    result.Add(new DrvWriteParameterResult(parameter));
                }
                par += 8;
            }
            _log.RNeop?.Neop("leave", 0u, _logMask);
            // The overall result is built from the individual results, so one failed slot does not
            // fail the whole call here.
            return new DrvWriteParametersResult(result);
        }

        /// <summary>
        /// Evaluate a Parameter Read Block service response.
        /// </summary>
        /// <param name="resp">Byte Array containing the Parameter Read Block Response.</param>
        /// <param name="paramList">List of Parameters to be read.</param>
        /// <returns>Parameter Read Block response with state.</returns>
        public DrvReadParametersResult EvaluateParReadBlockResp(byte[] resp, ICollection<DrvParameter> paramList)
        {
            if (resp == null)
            {
                _log.RNeop?.Neop("skip, empty Resp", _logMask);
                return new DrvReadParametersResult(LSD.Timeout);
            }

            _log.RNeop?.Neop("enter RX", resp, paramList.Count, _logMask);

            if (resp.Length < 28)
            {
                _log.ROn?.Abort("resp size", 28, resp.Length, LSD.WriteGtVTSgSz, _logMask);
                return new DrvReadParametersResult(paramList, LSD.WriteGtVTSgSz);
            }
            
            var gciMsg = new GciFrame(resp);
            var err = CheckBlockResponseFrameHeader(
                resp.Length, gciMsg, paramList.Count, GciSvcId.ParRDBlk);
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort("resp header", err, _logMask);
                var res1 = new DrvReadParametersResult(paramList, err);
                if (_log.DbgReleased)
                {
                    foreach (var result1 in res1.ReadResults)
                    {
                        _log.Dbg(result1.Failed ? "ERROR" : "", result1.Parameter.Id, result1.ErrorCode, result1.Success, _logMask);
                    }
                }
                return res1;
            }

            var gciDataBytes = gciMsg.GetData();
            var readResult = new DrvReadParametersResult();
            var currentSlotOffset = 0;
            var failed = 0u;
            foreach (var parameter in paramList)
            {
                var result = GetParameterFromParRdBlockResp(parameter, gciDataBytes, currentSlotOffset);
                if (result.Failed)
                {
                    _log.RNeop?.Neop(parameter.Id, result.ErrorCode, result.Success, _logMask);
                    failed++;
                }
                readResult.Add(result);
                // Read block response slots are 8 bytes although the request slots were 4.
                currentSlotOffset += 8;
            }

            if (failed != 0)
            {
                // All parameters failing counts as a general failure; only some failing counts as
                // a warning.
                readResult.SetDrvRes(new DriverResult(failed == paramList.Count ? LSD.WriteGenFail : LSD.Warning));
                _log.ROn?.Warn(paramList.Count, failed, readResult.ErrorCode, readResult.Success, _logMask);
            }
            else
            {
                _log.RNeop?.Neop("leave", _logMask);
            }

            return readResult;
        }

        #endregion Block Parameter GCI Response Evaluation

        #region GCI Service Responses Evaluation #######################################################################
         
         /// <summary>
         /// Evaluate a Get Segment Size service response.
         /// </summary>
         /// <param name="resp">Byte Array containing the Get Segment Size Response.</param>
         /// <param name="size">length of read</param>
         /// <param name="linkId">communication link</param>
         /// <returns>Segment Size response with state.</returns>
        public EvaluateGetSegmSizeRespRes EvaluateGetSegmSizeResp(byte[] resp, int size, string linkId)
        {
            _log.RNeop?.Neop("enter RX", linkId, resp, _logMask);
            // Only the given length is checked, not resp.Length; the log reports resp.Length.
            if (size != 28)
            {
                _log.ROn?.Abort("resp size", linkId, 28, resp.Length, LSD.WriteGtVTSgSz, _logMask);
                return new EvaluateGetSegmSizeRespRes(LSD.WriteGtVTSgSz);
            }
            var gciMsg = new GciFrame(resp);
            var err = CheckRespErr(gciMsg);
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort("resp", linkId, err, _logMask);
                return new EvaluateGetSegmSizeRespRes(err, LanrovelExtErrorClass.EcCrossTraffic);
            }
            // The segment size is taken from P3.
            var res = new EvaluateGetSegmSizeRespRes(gciMsg.GetUintFromParameter(3));
            _log.RNeop?.Neop("leave", linkId, res.SegmSize, res.ErrorCode, _logMask);
            return res;
        }

        /// <summary>
        /// Evaluate a Get Supported Services service response.
        /// </summary>
        /// <param name="resp">Byte Array containing the Read Supported Services Response.</param>
        /// <param name="size">length of read</param>
        /// <param name="linkId">communication link</param>
        /// <returns>Supported Services response with state.</returns>
        public EvaluateGetSuppSvcRespRes EvaluateGetSuppSvcResp(byte[] resp, int size, string linkId)
        {
            _log.RNeop?.Neop("enter RX", linkId, resp, _logMask);

            if (size != 28)
            {
                _log.ROn?.Abort("resp size", linkId, 28, resp.Length, LSD.WriteGtVTSgSz, _logMask);
                return new EvaluateGetSuppSvcRespRes(LSD.WriteGtVTSgSz, LanrovelExtErrorClass.EcCrossTraffic);
            }

            var gciMsg = new GciFrame(resp);
            var err = CheckRespErr(gciMsg);
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort("resp", linkId, err, _logMask);
                return new EvaluateGetSuppSvcRespRes(err, LanrovelExtErrorClass.EcCrossTraffic);
            }

            // All four parameter doublewords are returned raw, in P1 to P4 order.
            var p1P4 = new[] {gciMsg.P1, gciMsg.P2, gciMsg.P3, gciMsg.P4};
            _log.RNeop?.Neop("leave", linkId, p1P4[0], p1P4[1], p1P4[2], p1P4[3], 0u, _logMask);
            return new EvaluateGetSuppSvcRespRes(p1P4.ToList());
        }

        #endregion GCI Service Responses Evaluation

        #region Generic functions ######################################################################################

        /// <summary>
        /// Check GCI message for service failure and possible invalid content.
        /// </summary>
        /// <param name="gciMsg">GCI message to be analyzed.</param>
        /// <param name="parameter">Parameter to check.</param>
        /// <returns>Result error, hopefully no error.</returns>
        private uint CheckSingleResponseFrameHeader(GciFrame gciMsg, DrvParameter parameter)
        {
            // check for common error messages (P0 + GMG)
            var err= CheckRespErr(gciMsg);
            if (SoltanoErr.IsError(err))
            {
                _log.ROn?.Abort(parameter.Id, err, _logMask);
                return err;
            }

            // check for index (from P1)
            var rIndex = gciMsg.GetUshortFromParameter(1, 0);
            // A zero index is accepted without comparison because short ParRDR-M replies leave it
            // out.
            if (rIndex != 0) // index = 0 suppressed in ParRDR-M for length less 24 bytes
            {
                var index = CodeOrIndex(parameter.Index);
                if (rIndex != index)
                {
                    _log.ROn?.Abort("index", parameter.Id, index, rIndex, LSD.WriteNoMatchValue, _logMask);
                    return LSD.WriteNoMatchValue;
                }
            }

            // check for subindex (from P2)
            var subIndex = gciMsg.GetByteFromParameter(2, 0);
            // 99365 is returned for a subindex mismatch, the same code the block slot check uses.
            if (subIndex != parameter.SubIndex)
            {
                _log.ROn?.Abort("subindex", parameter.Id, parameter.SubIndex, subIndex, 99365u, _logMask);
                return 99365u;
            }

            // check datatype consistency
            var gt = ConvertVtToGciDataType(parameter.DataType);
            // A type mismatch only logs a warning when the bit sizes differ and never fails the
            // check.
            if (gciMsg.DataType != gt)
            {
                if (GetSizeByGciType(gciMsg.DataType) != GetSizeByGciType(gt))
                {
                    _log.RStd?.Warn("GCI type", parameter.Id, gt, gciMsg.DataType, LSD.WriteNotSupp, _logMask);
                }
            }
            return GciErr.NoError;
        }

        /// <summary>
        /// Check GCI message for service failure and possible invalid content regards block services.
        /// </summary>
        /// <param name="gciMsg">GCI message to be analyzed.</param>
        /// <param name="respLen">Actual length of response.</param>
        /// <param name="paramListCnt">number of parameters to compare with</param>
        /// <param name="svcId">service id of the request</param>
        /// <returns>Result error, hopefully no error.</returns>
        private uint CheckBlockResponseFrameHeader(int respLen, GciFrame gciMsg, int paramListCnt, GciSvcId svcId)
        {
            // check for common error messages (P0 + GMG)
            var err = CheckRespErr(gciMsg);
            if (err != GciErr.NoError)
            {
                // This error also clears the matching block flag in SuppSvc, so later calls can
                // avoid the disabled block service; SuppSvc must be set for this.
                if (GciErr.ParTerminalDisabled == err)
                {
                    switch (svcId)
                    {
                        case GciSvcId.ParRDBlk:
                            SuppSvc.ParReadBlkSupported = false;
                            _log.ROn?.Abort("resp, ParRdBlk disabled", err, SuppSvc.ToString(), _logMask);
                            break;
                        case GciSvcId.ParWRBlk:
                            SuppSvc.ParWriteBlkSupported = false;
                            _log.ROn?.Abort("resp, ParWrBlk disabled", err, SuppSvc.ToString(), _logMask);
                            break;
                        default:
                            _log.ROn?.Abort("resp, unexpected SvcId", err, svcId, SuppSvc.ToString(), _logMask);
                            break;
                    }
                    return err;
                }
                _log.ROn?.Abort("resp", err);
                return err;
            }

            // check for size
            var expectRespLen = 28 + paramListCnt * 8;
            if (respLen != expectRespLen)
            {
                _log.ROn?.Abort("resp size", expectRespLen, respLen, LSD.WriteGtVTSgSz, _logMask);
                return LSD.WriteGtVTSgSz;
            }
            // check for number of parameters count
            var count = gciMsg.GetBytesFromParameter(1)[0];
            if (count != paramListCnt)
            {
                _log.ROn?.Abort("count", paramListCnt, count, LSD.WriteGtVTSgSz, _logMask);
                return LSD.WriteGtVTSgSz;
            }
            return GciErr.NoError;
        }

        /// <summary>
        /// Check GCI slot for service failure and possible invalid content regards block services.
        /// </summary>
        /// <param name="parameter">Parameter containg reference data for validation.</param>
        /// <param name="parameterIndex">parameter index in list to identify it in error messages</param>
        /// <param name="slot">GCI slot to be analyzed.</param>
        /// <returns>Result error, hopefully no error.</returns>
        private uint CheckSingleRespParameterInfoAndError(DrvParameter parameter, int parameterIndex,
            GciParReadBlockRespDataSlot slot)
        {
            // check for index
            var index = CodeOrIndex(parameter.Index);
            // Index and subindex are checked before the error flag, so a misplaced slot reports a
            // mismatch rather than its device error.
            if (slot.Index != index)
            {
                _log.ROn?.Error("index", parameterIndex, parameter.Id, index, slot.Index, LSD.WriteNoMatchValue, _logMask);
                return LSD.WriteNoMatchValue;
            }
            // check for subindex
            if (slot.SubIndex != parameter.SubIndex)
            {
                _log.ROn?.Error("subindex", parameterIndex, parameter.Id, parameter.SubIndex, slot.SubIndex, 99365u, _logMask);
                return 99365u;
            }
            // check for error
            if ((slot.SizeAndErrorFlag & 0x80) != 0)
            {
                _log.ROn?.Error("item", parameterIndex, parameter.Id, slot.DataError, _logMask);
                return slot.DataError;
            }
            return GciErr.NoError;
        }

        #endregion Generic functions

        #region GCI to VT conversion ###################################################################################

        /// <summary>
        /// Parameter Read Response handling.
        /// </summary>
        /// <param name="parameter">Parameter to be read by GCI Parameter Read.</param>
        /// <param name="gciMsg">Result code, hopefully 0 for no error.</param>
        /// <returns>Parameter Read response with state.</returns>
        private DrvReadParameterResult GetValueFromParReadResp(DrvParameter parameter, GciFrame gciMsg)
        {
            object value = null;

            switch ((VTTypes) parameter.DataType)
            {
                case VTTypes.VISIBLE_STRING:
                    return GetStringValueFromParReadResp(parameter, gciMsg);
                case VTTypes.OCTET_STRING:
                    value = gciMsg.GetData();
                    break;
                case VTTypes.INT64:
                case VTTypes.UINT64:
                case VTTypes.FLOAT64:
                    // A 28-byte frame has no data area, so the 64-bit value is read from P3 and
                    // P4; in a larger frame the data bytes are returned instead.
                    if (gciMsg.Size != 28)
                    {
                        value = gciMsg.GetData();
                    }
                    else
                    {
                        var conversion = GetNumericValueFromParReadResp(gciMsg, parameter, ref value);
                        if (conversion.Failed)
                        {
                            return new DrvReadParameterResult(parameter, conversion);
                        }
                    }
                    break;
                case VTTypes.BOOLEAN:
                    // Any nonzero low byte of P3 counts as true.
                    value = gciMsg.GetByteFromParameter(3, 0) != 0;
                    break;
                default:
                    var conv = GetNumericValueFromParReadResp(gciMsg, parameter, ref value);
                    if (conv.Failed)
                    {
                        return new DrvReadParameterResult(parameter, conv);
                    }
                    break;
            }
            return new DrvReadParameterResult(parameter, value);
        }

        /// <summary>
        /// Converting response message P3P4 to VT-named data type is done here.
        /// </summary>
        /// <param name="gciMsg">Gci response message.</param>
        /// <param name="parameter">parameter containing the data type.</param>
        /// <param name="value">out param, value record</param>
        /// <returns>result</returns>
        private DriverResult GetNumericValueFromParReadResp(GciFrame gciMsg, DrvParameter parameter, ref object value)
        {
            // The union reads P3 as the low and P4 as the high doubleword, the reverse of how
            // writes split them.
            var p3p4 = new GciValueByP3P4Access {lowDwordP3 = gciMsg.P3, highDwordP4 = gciMsg.P4};
            _log.RNeop?.Neop(parameter.Id, gciMsg.P3, gciMsg.P4, p3p4.lowDwordP3, p3p4.highDwordP4,
                p3p4.intVal, p3p4.uintVal, p3p4.ulongVal, p3p4.doubleVal, _logMask);
            switch ((VTTypes) parameter.DataType)
            {
                case VTTypes.INT8:
                    // Narrow types keep only the low bits of P3, so P3 0xFFFFFF80 as INT8 gives
                    // -128.
                    value = (sbyte) p3p4.intVal;
                    break;
                case VTTypes.INT16:
                    value = (short) p3p4.intVal;
                    break;
                case VTTypes.INT32:
                    value = p3p4.intVal;
                    break;
                case VTTypes.UINT8:
                    value = (byte) p3p4.uintVal;
                    break;
                case VTTypes.UINT16:
                    value = (ushort) p3p4.uintVal;
                    break;
                case VTTypes.UINT32:
                    value = p3p4.uintVal;
                    break;
                case VTTypes.FLOAT32:
                    value = p3p4.floatVal;
                    break;
                case VTTypes.INT64:
                    value = p3p4.longVal;
                    break;
                case VTTypes.UINT64:
                    value = p3p4.ulongVal;
                    break;
                case VTTypes.FLOAT64:
                    value = p3p4.doubleVal;
                    break;
                default:
                    _log.ROn?.Abort("invalid data type", parameter.Id, parameter.DataType, LSD.WriteNotSupp, _logMask);
                    return new DriverResult(LSD.WriteNotSupp, LanrovelExtErrorClass.EcCrossTraffic);
            }
            return new DriverResult();
        }

        /// <summary>
        /// Visible string data handling of Parameter Read Response.
        /// </summary>
        /// <param name="parameter">Parameter to be read by GCI Parameter Read.</param>
        /// <param name="gciMsg">Result code, hopefully 0 for no error.</param>
        /// <returns>Parameter Read response with state.</returns>
        private DrvReadParameterResult GetStringValueFromParReadResp(DrvParameter parameter, GciFrame gciMsg)
        {
            var lStringBytes = gciMsg.GetData();
            if (lStringBytes == null)
            {
                _log.ROn?.Abort("no string data", parameter.Id, 99348u, _logMask);
                return new DrvReadParameterResult(parameter, 99348u);
            }

            // The bytes are decoded with the system default code page, and trailing NUL padding is
            // removed.
            var text = Encoding.Default.GetString(gciMsg.GetData());
            object result = !string.IsNullOrEmpty(text) ? text.TrimEnd('\0') : text;
            return new DrvReadParameterResult(parameter, result);
        }

        /// <summary>
        /// Get parameter from response for server simulation or polling process.
        /// </summary>
        /// <param name="parameter">GCI parameter to be read.</param>
        /// <param name="gciDataBytes">bytes to be read</param>
        /// <param name="slotOffset">offset to be used with <paramref name="gciDataBytes"/></param>
        /// <returns>result by <paramref name="gciDataBytes"/>, <paramref name="slotOffset"/> and GCI data type</returns>
        private DrvReadParameterResult GetParameterFromParRdBlockResp(DrvParameter parameter, byte[] gciDataBytes, int slotOffset)
        {
            var slot8Byte = new byte[8];
            Buffer.BlockCopy(gciDataBytes, slotOffset, slot8Byte, 0, 8);
            var gciSlotData = new GciParReadBlockRespDataSlot(slot8Byte);
            var err = CheckSingleRespParameterInfoAndError(parameter, slotOffset / 8, gciSlotData);
            if (SoltanoErr.IsError(err))
            {
                var result = new DrvReadParameterResult(parameter, err, LanrovelExtErrorClass.EcCrossTraffic);
                _log.ROn?.Error("parameter", (slotOffset / 8), parameter.Id, result.ErrorCode, result.Success, _logMask);
                return result;
            }
            // The slot size byte must equal the VT size exactly; a value with the error bit set
            // has already returned above.
            if (gciSlotData.SizeAndErrorFlag != GetSizeByVt(parameter.DataType))
            {
                _log.ROn?.Error("size", (slotOffset / 8), parameter.Id, GetSizeByVt(parameter.DataType),
                    gciSlotData.SizeAndErrorFlag, 99348u, _logMask);
                return new DrvReadParameterResult(parameter, 99348u, LanrovelExtErrorClass.EcCrossTraffic);
            }

            object value = null;
            switch ((VTTypes) parameter.DataType)
            {
                case VTTypes.INT8:
                    value = gciSlotData.DataSByte;
                    break;
                case VTTypes.UINT8:
                    value = gciSlotData.DataByte;
                    break;
                case VTTypes.INT16:
                    value = gciSlotData.DataShort;
                    break;
                case VTTypes.UINT16:
                    value = gciSlotData.DataUShort;
                    break;
                case VTTypes.INT32:
                    value = gciSlotData.DataInt;
                    break;
                case VTTypes.UINT32:
                    value = gciSlotData.DataUInt;
                    break;
                case VTTypes.FLOAT32:
                    value = gciSlotData.DataFloat;
                    break;
                case VTTypes.BOOLEAN:
                    value = gciSlotData.DataBool;
                    break;
                // 64-bit types, strings and octet strings cannot be read through a block slot and
                // fail here.
                default:
                    _log.ROn?.Error("type", (slotOffset / 8), parameter.Id, parameter.DataType, LSD.WriteNotSupp, _logMask);
                    return new DrvReadParameterResult(parameter, LSD.WriteNotSupp, LanrovelExtErrorClass.EcCrossTraffic);
            }
            _log.RStd?.Std((slotOffset / 8), parameter.Id, value, _logMask, LogCat.Values);
            return new DrvReadParameterResult(parameter, value);
        }

        /// <summary>
        /// Union for gci values stored in P3 and P4.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct GciValueByP3P4Access
        {
            /// <summary>
            /// 64-bit signed integer number.
            /// </summary>
            [FieldOffset(0)]
            public long longVal;
            /// <summary>
            /// 64-bit unsigned integer number.
            /// </summary>
            [FieldOffset(0)]
            public ulong ulongVal;
            /// <summary>
            /// double
            /// </summary>
            [FieldOffset(0)]
            public double doubleVal;
            /// <summary>
            /// 32-bit signed integer value.
            /// </summary>
            [FieldOffset(0)]
            public int intVal;
            /// <summary>
            /// 32-bit unsigned integer value.
            /// </summary>
            [FieldOffset(0)]
            public uint uintVal;
            /// <summary>
            /// 32-bit real value.
            /// </summary>
            [FieldOffset(0)]
            public float floatVal;
            /// <summary>
            /// high doubleword
            /// </summary>
            [FieldOffset(4)]
            public uint highDwordP4;
            /// <summary>
            /// low doubleword word
            /// </summary>
            [FieldOffset(0)]
            public uint lowDwordP3;
        }
        #endregion GCI to VT conversion
    }
}
