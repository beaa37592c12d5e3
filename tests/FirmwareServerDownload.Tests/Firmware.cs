using System.IO;
using System.IO.Compression;
using Xunit;

namespace FirmwareServerDownload.Tests
{
    /// <summary>
    /// The firmware of the tests, an i-series Motec device's: an XML .lfw naming an archive (the
    /// firmware in its root, its web pages in a folder) and a file of default settings; and the
    /// devices behind the "Ethernet NRT" driver stand-in.
    /// </summary>
    internal static class Firmware
    {
        public const string DeviceType = "IOFW67A01";

        /// <summary>Writes the firmware into the folder; an empty settings file makes a firmware the device refuses.</summary>
        public static string Write(string folder, bool emptySettings = false)
        {
            string archive = Path.Combine(folder, "firmware.zip");
            File.Delete(archive);
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                Add(zip, "app.bin", new byte[70000]);
                Add(zip, "web/index.html", new byte[] { 60, 104, 49, 62 });
            }

            File.WriteAllBytes(Path.Combine(folder, "defaults.par"), emptySettings ? new byte[0] : new byte[] { 1, 2, 3, 4 });
            string lfw = Path.Combine(folder, "ism.lfw");
            File.WriteAllText(lfw, $@"<LfwFile>
  <Device Target=""iSeriesMotec"">i-series Motec</Device>
  <ProductType>{DeviceType}</ProductType>
  <Version>01.05.00</Version>
  <Firmware number=""2"" tag=""settings"" name=""defaults.par"" />
  <Firmware number=""1"" tag=""application"" name=""firmware.zip"" />
</LfwFile>");
            return lfw;
        }

        /// <summary>The device file of the driver stand-in in GDDrivers beside the program: devices at the addresses, all on the file system.</summary>
        public static void WriteDevices(string gddDrivers, string root, params string[] addresses)
        {
            using (var writer = new StreamWriter(Path.Combine(gddDrivers, "EthernetNrtDevices.txt")))
            {
                foreach (string address in addresses)
                {
                    writer.WriteLine($"device {address} {root}");
                    writer.WriteLine($"param 200 0 {DeviceType}");
                    writer.WriteLine("param 99 0 01.04.00.00");
                }
            }
        }

        public static void AssertUploaded(string root)
        {
            Assert.Equal(70000, new FileInfo(Path.Combine(root, "tmp", "tmp.firmware", "app.bin")).Length);
            Assert.Equal(4, new FileInfo(Path.Combine(root, "tmp", "tmp.firmware", "index.html")).Length);
            Assert.Equal(4, new FileInfo(Path.Combine(root, "tmp", "tmp.firmware", "defaults.par")).Length);
        }

        private static void Add(ZipArchive zip, string name, byte[] data)
        {
            using (Stream entry = zip.CreateEntry(name).Open())
            {
                entry.Write(data, 0, data.Length);
            }
        }
    }
}
