/*
 * Tests GciService's encoding of GCI requests and its decoding of responses, with no device. Each
 * request is generated, turned into bytes with Rqst, and passed to Answer. Answer copies it into a
 * response and lets a lambda change frame fields such as P3, P4, parameter words or the data.
 * Block replies are built from Slot entries: index, subindex, size, then four value bytes. A write
 * block request carries the same slot layout, as the byte comparison in the block test shows. The
 * checks cover offsets in the 28-byte header, decoded values, per-slot and overall error codes,
 * and refusal of frames that don't match their request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;
using Soltano.Protocol.Gci;
using Xunit;

namespace Soltano.Tests
{
    public class GciServiceTests
    {
        /// <summary>
        /// A new service for each test instance, logging to the shared test log with category None.
        /// </summary>
        private readonly GciService _gci = new GciService(TestLog.Log, LogCat.None);
        /// <summary>
        /// Number is an INT32 at index 4096, subindex 0; Text is a VISIBLE_STRING at index 24375.
        /// Both are on connection "conn".
        /// </summary>
        private static readonly DrvParameter Number = new DrvParameter("conn", 1, 4096, 0, (ushort)VTTypes.INT32);
        private static readonly DrvParameter Text = new DrvParameter("conn", 1, 24375, 0, (ushort)VTTypes.VISIBLE_STRING);

        /// <summary>
        /// Three parameters whose types take 2, 1 and 4 bytes. Block responses must list their
        /// slots in this order.
        /// </summary>
        private static readonly List<DrvParameter> Block = new List<DrvParameter>
        {
            new DrvParameter("conn", 1, 10, 1, (ushort)VTTypes.INT16),
            new DrvParameter("conn", 1, 11, 0, (ushort)VTTypes.USINT),
            new DrvParameter("conn", 1, 12, 2, (ushort)VTTypes.DINT),
        };

        /// <summary> the device's answer: the request echoed as a response, changed by fill </summary>
        private static byte[] Answer(byte[] request, Action<GciFrame> fill = null)
        {
            // Cloned so the request array stays unchanged. The tests pass the same read bytes to
            // Answer again, and flag a second copy by hand.
            var bytes = (byte[])request.Clone();
            // Byte 0 and byte 2, the GMQ byte, are set so the echoed request reads as a response.
            bytes[0] = 1;
            bytes[2] = 0x80;
            // Parsed into a GciFrame so fill can set named fields, then written back with ToBytes.
            var frame = new GciFrame(bytes);
            fill?.Invoke(frame);
            return frame.ToBytes();
        }

        /// <summary> a block response slot: index, subindex, size (0x80 on error), 4 value bytes </summary>
        private static byte[] Slot(ushort index, byte subIndex, byte size, byte[] value) =>
            BitConverter.GetBytes(index).Concat(new[] { subIndex, size }).Concat(value).Concat(new byte[4 - value.Length]).ToArray();

        [Fact]
        public void SingleNumberAndString_AreEncodedAndTheirResponsesDecoded()
        {
            // A single read is the bare 28-byte frame: service id at byte 1, type code at byte 10,
            // index little-endian at byte 12.
            var read = _gci.GenerateParReadRqst(Number).Rqst();
            Assert.Equal(28, read.Length);
            Assert.Equal((byte)GciSvcId.ParRD, read[1]);
            Assert.Equal((byte)GciTypes.Integer32, read[10]);
            Assert.Equal(4096, BitConverter.ToUInt16(read, 12));
            // -7 goes into P3 as its two's-complement uint and must come back signed, as the
            // parameter is INT32.
            Assert.Equal(-7, _gci.EvaluateParReadResp(Answer(read, f => f.P3 = unchecked((uint)-7)), Number).Value);

            // The value 70000 is placed as a UInt32 at offset 20 of the write frame.
            var write = _gci.GenerateParWriteRqst(new DrvWriteParameterRequest(Number, 70000), 100).Rqst();
            Assert.Equal(70000u, BitConverter.ToUInt32(write, 20));
            Assert.True(_gci.EvaluateParWriteResp(Answer(write), Number).Success);

            var readText = _gci.GenerateParReadRqst(Text).Rqst();
            // The two trailing zero bytes are padding; the decoded string stops before them.
            Assert.Equal("E84AFGHC", _gci.EvaluateParReadResp(Answer(readText, f => f.SetData(Encoding.ASCII.GetBytes("E84AFGHC\0\0"))), Text).Value);

            var writeText = _gci.GenerateParWriteRqst(new DrvWriteParameterRequest(Text, "E84"), 100).Rqst();
            // A string write carries its text after the 28-byte header with no terminator, so the
            // remaining bytes are exactly "E84".
            Assert.Equal("E84", Encoding.ASCII.GetString(writeText, 28, writeText.Length - 28));
            Assert.True(_gci.EvaluateParWriteResp(Answer(writeText), Text).Success);

            // A nonzero word in parameter 0 of the response is taken as the device's error code,
            // and the result fails.
            var refused = _gci.EvaluateParReadResp(Answer(read, f => f.SetUshortOfParameter(0, 0, 0x900A)), Number);
            Assert.True(refused.Failed);
            Assert.Equal(0x900Au, refused.ErrorCode);

            // An error flagged only in the GMQ byte (bit 0x40), with P0 zero
            var flagged = Answer(read);
            // With P0 zero, bit 0x40 of the GMQ byte alone makes the read fail with WriteGenFail.
            flagged[2] |= 0x40;
            Assert.Equal(LSD.WriteGenFail, _gci.EvaluateParReadResp(flagged, Number).ErrorCode);
        }

        [Fact]
        public void Blocks_AreEncodedAndTheirResponsesDecoded()
        {
            var read = _gci.GenerateParReadBlockRqst(Block).Rqst();
            // A block read adds 4 bytes per parameter to the header, and byte 12 holds the count,
            // here 3.
            Assert.Equal(28 + 3 * 4, read.Length);
            Assert.Equal(3, read[12]);
            // The second entry, at 28 + 4, holds index 11 as two little-endian bytes, subindex 0
            // and size 1 (USINT).
            Assert.Equal(new byte[] { 11, 0, 0, 1 }, read.Skip(32).Take(4));
            // Each value is padded to four bytes. The slots decode as short -2, byte 200 and int
            // 70000, following each parameter's type.
            var slots = Slot(10, 1, 2, BitConverter.GetBytes((short)-2)).Concat(Slot(11, 0, 1, new byte[] { 200 }))
                .Concat(Slot(12, 2, 4, BitConverter.GetBytes(70000))).ToArray();
            var values = _gci.EvaluateParReadBlockResp(Answer(read, f => f.SetData(slots)), Block);
            Assert.True(values.Success);
            Assert.Equal(new object[] { (short)-2, (byte)200, 70000 }, values.ReadResults.Select(r => r.Value));

            // A block write adds 8 bytes per parameter. The bytes after the header equal the read
            // reply's slots exactly, so a write slot has the same layout.
            var writes = Block.Zip(new object[] { -2, 200, 70000 }, (p, v) => new DrvWriteParameterRequest(p, v)).ToList();
            var write = _gci.GenerateParWriteBlockRqst(writes).Rqst();
            Assert.Equal(28 + 3 * 8, write.Length);
            Assert.Equal(slots, write.Skip(28));
            var written = _gci.EvaluateParWriteBlockResp(Answer(write), writes, null);
            Assert.True(written.Success);
            Assert.Equal(3, written.WriteResults.Count(r => r.Success));
        }

        [Fact]
        public void LongRead_TakesTheValueFromP3AndP4OfAShortFrame()
        {
            // An INT64 value is split across two fields: P3 = 2 holds the low 32 bits and P4 = 1
            // the high ones, giving 0x1_0000_0002.
            var wide = new DrvParameter("conn", 1, 30, 0, (ushort)VTTypes.INT64);
            var response = Answer(_gci.GenerateParReadRqst(wide).Rqst(), f => { f.P3 = 2; f.P4 = 1; });
            Assert.Equal(0x1_0000_0002L, _gci.EvaluateParReadResp(response, wide).Value);
        }

        [Fact]
        public void Responses_NotMatchingTheRequest_AreRefused()
        {
            var read = _gci.GenerateParReadRqst(Number).Rqst();
            // The response's parameter 1 word is set to 4097, one off the requested index 4096, so
            // the read is refused with WriteNoMatchValue.
            Assert.Equal(LSD.WriteNoMatchValue, _gci.EvaluateParReadResp(Answer(read, f => f.SetUshortOfParameter(1, 0, 4097)), Number).ErrorCode);
            // Changing a byte of parameter 2 yields a different error code from a changed word.
            Assert.Equal(99365u, _gci.EvaluateParReadResp(Answer(read, f => f.SetByteOfParameter(2, 0, 1)), Number).ErrorCode);
            // 27 bytes, one short of the 28-byte frame, gives WriteGtVTSgSz.
            Assert.Equal(LSD.WriteGtVTSgSz, _gci.EvaluateParReadResp(read.Take(27).ToArray(), Number).ErrorCode);
        }

        [Fact]
        public void BlockRead_FailedSlotsKeepTheirErrors_AndTheBlockWarnsOrFails()
        {
            // Size 0x80 marks the first slot refused; its four value bytes carry the error code
            // 0x8423.
            var pair = Block.Take(2).ToList();
            var read = _gci.GenerateParReadBlockRqst(pair).Rqst();
            var refused = Slot(10, 1, 0x80, BitConverter.GetBytes(0x8423u));

            var partly = _gci.EvaluateParReadBlockResp(Answer(read, f => f.SetData(refused.Concat(Slot(11, 0, 1, new byte[] { 7 })).ToArray())), pair);
            // The refused slot keeps its own code and the good slot reports 0.
            Assert.Equal(new[] { 0x8423u, 0u }, partly.ReadResults.Select(r => r.ErrorCode));
            // With one of two slots failed, the block only warns and still counts as a success.
            Assert.Equal(LSD.Warning, partly.ErrorCode);
            Assert.True(partly.Success);

            // The second slot names index 12 where 11 was asked for, so it fails as a mismatch.
            // With no good slot left, the block fails with WriteGenFail.
            var none = _gci.EvaluateParReadBlockResp(Answer(read, f => f.SetData(refused.Concat(Slot(12, 0, 1, new byte[] { 7 })).ToArray())), pair);
            Assert.Equal(LSD.WriteNoMatchValue, none.ReadResults[1].ErrorCode);
            Assert.Equal(LSD.WriteGenFail, none.ErrorCode);
        }

        [Fact]
        public void SegmentSize_IsTakenFromP3_AndAFrameOfOtherSizeIsAnError()
        {
            // The segment size is taken from P3 of the answer.
            var answer = Answer(_gci.GenerateGetSegmSizeRqst().Rqst(), f => f.P3 = 1024);
            // 28 is the frame size the answer is checked against, which here matches the answer's
            // length.
            var size = _gci.EvaluateGetSegmSizeResp(answer, 28, "conn");
            Assert.Equal(1024u, size.SegmSize);

            // The same 28-byte answer checked against 36 fails with WriteGtVTSgSz and gives a
            // segment size of 0.
            var wrong = _gci.EvaluateGetSegmSizeResp(answer, 36, "conn");
            Assert.True(wrong.Failed);
            Assert.Equal(LSD.WriteGtVTSgSz, wrong.ErrorCode);
            Assert.Equal(0u, wrong.SegmSize);
        }
    }
}
