/*
 * Writes binary and XML firmware container files to a temporary file and reads them back with
 * LfwFile and LfwXmlFile. The tests check header fields, comment parsing, the payload, and the
 * refusal of bad files. A last test reaches the non-public SchemaParser by reflection.
 * WriteBinaryLfw lays out the binary header field by field, so the binary tests depend on its
 * order matching what LfwFile reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Implementations.Firmware;
using Xunit;

namespace Engineering.Tests
{
    /// <summary>The firmware file readers of 006, on files the tests make.</summary>
    public class FirmwareFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty temporary
        /// file, which Dispose deletes again.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(this.file);
        }

        [Fact]
        public void ABinaryLfwFileGivesItsHeaderAndPayload()
        {
            this.WriteBinaryLfw("ABCIXAVS213V0001", "Version=V01.30.52.23\nContent=0x5\nRelease build", new byte[] { 9, 8, 7 });

            using (var lfw = new LfwFile())
            {
                // OpenExBinFile, ValidateLfw and ProcessLfw are called in this order, and
                // ProcessLfw returns 0 on success.
                Assert.True(lfw.OpenExBinFile(this.file));
                Assert.True(lfw.ValidateLfw());
                Assert.Equal(0, lfw.ProcessLfw());

                // 3 and 42 are the first two integers WriteBinaryLfw writes.
                Assert.Equal(3, lfw.MainVersionFromLfwHeader);
                Assert.Equal(42, lfw.BuildNumber);
                Assert.Equal("1.3", lfw.FwVersion);
                Assert.Equal("IXAVS21xV0x", lfw.Variant);
                Assert.Equal(TargetType.PPCADA, lfw.TargetSystem);
                Assert.Equal("Author", lfw.AuthorName.TrimEnd('\0'));
                Assert.Equal("V01.30.52.23", lfw.FullVersion);
                // Content comes from the "Content=0x5" line of the comment, read as hexadecimal,
                // and CommentExtended keeps only the free text that remains.
                Assert.Equal((ushort)5, lfw.Content);
                Assert.Equal("Release build", lfw.CommentExtended);
                // The payload is whatever follows the comment, here the last three bytes of the
                // file.
                Assert.Equal(new byte[] { 9, 8, 7 }, lfw.BinData);
            }
        }

        [Fact]
        public void AFileOfAnotherFamilyOrWithATooLongCommentIsRefused()
        {
            this.WriteBinaryLfw("ABC55AVS213V0001", "comment", new byte[0]);
            using (var lfw = new LfwFile())
            {
                Assert.True(lfw.OpenExBinFile(this.file));
                // The file opens, but validation fails for this product code.
                Assert.False(lfw.ValidateLfw());
            }

            // The header declares a 100-byte comment while only 7 bytes follow, so the header
            // validates yet processing returns 2 instead of 0.
            this.WriteBinaryLfw("ABC84AVS213V0001", "comment", new byte[0], commentSize: 100);
            using (var lfw = new LfwFile())
            {
                lfw.OpenExBinFile(this.file);
                Assert.True(lfw.ValidateLfw());
                Assert.Equal(2, lfw.ProcessLfw());
            }
        }

        [Fact]
        public void AnXmlLfwContainerGivesItsDataAndFirmwareList()
        {
            File.WriteAllText(this.file,
                "<LfwFile><Device Target=\"i500Module\">i550</Device><ProductType>I5MA</ProductType><Version>01.02</Version>" +
                "<BuildNo>17</BuildNo><Company>Lanrovel</Company><Comment>Module firmware</Comment>" +
                "<Firmware number=\"1\" tag=\"app\" name=\"app.bin\" /><Firmware number=\"2\" tag=\"boot\" name=\"boot.bin\" /></LfwFile>");

            using (var lfw = new LfwXmlFile(this.file))
            {
                Assert.Equal(TargetType.I500Module, lfw.TargetSystem);
                Assert.Equal("I5MA", lfw.Variant);
                Assert.Equal("01.02", lfw.FwVersion);
                Assert.Equal(17, lfw.BuildNumber);
                Assert.Equal("Module firmware", lfw.CommentExtended);
                // Both Firmware elements end up in FileList.
                Assert.Equal(2, lfw.FileList.Count);
            }
        }

        [Fact]
        public void SchemaParserMapsStringElementsToCData()
        {
            var schemas = new XmlSchemaSet();
            schemas.Add(XmlSchema.Read(new StringReader(
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">" +
                "<xs:element name=\"Value\" type=\"xs:string\" /><xs:element name=\"Code\" type=\"xs:int\" /></xs:schema>"), null));
            schemas.Compile();
            XmlSchema schema = schemas.Schemas().Cast<XmlSchema>().Single();

            // SchemaParser is not public, so the type is looked up by name, created through its
            // non-public constructor, and its Parse method is invoked by reflection.
            Type parserType = typeof(LfwFile).Assembly.GetType("Lanrovel.Implementations.Firmware.SchemaParser");
            var map = (Dictionary<string, XmlNodeType>)parserType.GetMethod("Parse").Invoke(Activator.CreateInstance(parserType, true), new object[] { schema });

            // An element of type xs:string maps to CDATA, while another simple type such as xs:int
            // maps to Text.
            Assert.Equal(XmlNodeType.CDATA, map["Value"]);
            Assert.Equal(XmlNodeType.Text, map["Code"]);
        }

        /// <summary>
        /// Writes, in order and little-endian: three Int32 values (3, 42, 0), the ASCII bytes of
        /// the product code (16 for every code the tests pass), two Int32 zeros, three zero-padded
        /// 100-byte text fields, a UInt32 zero, the UInt32 comment size, the comment bytes and then
        /// the payload; the part before the comment is 12 + 16 + 8 + 300 + 8 = 344 bytes.
        /// </summary>
        private void WriteBinaryLfw(string productCode, string comment, byte[] payload, int? commentSize = null)
        {
            byte[] commentBytes = Encoding.UTF8.GetBytes(comment);
            using (var writer = new BinaryWriter(File.Create(this.file)))
            {
                writer.Write(3);
                writer.Write(42);
                writer.Write(0);
                writer.Write(Encoding.ASCII.GetBytes(productCode));
                writer.Write(0);
                writer.Write(0);
                foreach (string text in new[] { "Author", "Department", "2024-05-01" })
                {
                    byte[] field = new byte[100];
                    Encoding.UTF8.GetBytes(text).CopyTo(field, 0);
                    writer.Write(field);
                }

                writer.Write(0u);
                // A commentSize overrides the real length, so a test can declare more comment
                // bytes than actually follow.
                writer.Write((uint)(commentSize ?? commentBytes.Length));
                writer.Write(commentBytes);
                writer.Write(payload);
            }
        }
    }
}
