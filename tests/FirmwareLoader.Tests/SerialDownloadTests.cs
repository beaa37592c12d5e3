/*
 * Downloads firmware through a device boot loader along the same path a batch run takes.
 * WriteImages builds a firmware file, and a BootLoader8400 object answers either on a
 * PseudoTerminal or as an attached WinUSB device. Download opens the file, lets
 * CommunicationHelper pick the strategy, connects it and reports the result with LastError.
 * Afterwards the tests inspect loader.Units, keyed by gateway number, for flashed bytes, erasures
 * and restarts. Failures are checked by their LastError code, and also by an erase count of zero,
 * which shows the device was left untouched.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BootLoaders;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.Implementations.Configuration;
using Lanrovel.Implementations.Firmware;
using Lanrovel.OSLoader;
using Lanrovel.OSLoader.LocalDownloadStrategies;
using MadWizard.WinUSBNet;
using Xunit;

namespace FirmwareLoader.Tests
{
    /// <summary>
    /// Firmware loaded through a device's boot loader as the batch run starts it: the strategy that
    /// CommunicationHelper picks, connected and downloading. The FTDI adapter and the COM port are
    /// serial ports to the program, here the pseudo-terminal a device stand-in sits on (the App.config
    /// gives the adapter's serial number as its device); onboard USB is the WinUSB stand-in.
    /// </summary>
    public class SerialDownloadTests : IDisposable
    {
        /// <summary>
        /// The interface GUID under which USBDevice.Attach registers the onboard device. Connect
        /// addresses that device as this GUID, an underscore and its serial number "I5-1".
        /// </summary>
        private const string UsbOnboard = "{40EEA1EB-EF67-4D6A-AB0B-8BB588598704}";

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SerialDownload" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void An8400FirmwareIsLoadedInTheVariantItsConfigurationAllowsForTheLoader()
        {
            // The 600-byte images are long enough for the magic at 0x200; the 300-byte external
            // image is not.
            byte[] variant1 = Image(1, 600), variant2 = Image(2, 600), external = Image(3, 300);
            // Two content-1 images differ only in their variant suffix, giving hardware interfaces
            // 0x1111 and 0x2222; content 2 is the external flash. The header therefore gets
            // Content=1|1|2=3.
            string file = this.WriteImages("84.lfw", "LFW84AVSC0010001", string.Empty, (1, variant1, ",1,0x1111"), (1, variant2, ",2,0x2222"), (2, external, string.Empty));
            // The variant for hardware interface 0x2222 (8738) also runs on the loader's 0x1234 (4660).
            File.WriteAllText(Path.Combine(this.folder, "84_Config.xml"), "<Config><Controller Type=\"HW_Interface_Id_CU\"><HardwareInterfaceId Value=\"8738\" Loader=\"4660\" /></Controller></Config>");
            // Reports hardware interface 0x1234, which matches neither variant directly, so the
            // configuration mapping above is what makes variant 2 eligible.
            BootLoader8400 loader = Loader8400();
            using (var line = new PseudoTerminal(loader.Serve))
            {
                (bool done, int error) = Download(file, "DiagnosisAdapter", download => ((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath));
                Assert.Equal((true, 0), (done, error));
            }

            LoaderUnit unit = loader.Units[0];
            // Only the second variant reaches the internal flash, and the external image goes to
            // its own flash.
            Assert.Equal(variant2, unit.InternalFlash);
            Assert.Equal(external, unit.ExternalFlash);
            // One erase for each flash that was written and a single restart at the end.
            Assert.Equal((2, 1), (unit.Erasures, unit.Restarts));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnImageWhoseChecksumFailsStopsTheDownloadBeforeTheFlashIsErased(bool i500)
        {
            // The 8400 file names its hardware interface 0x1234 in a setting, so it needs no
            // variant to match Loader8400. The i500 file needs no such setting.
            string file = i500 ? this.WriteImages("i5.lfw", "LFWI5MA000010001", string.Empty, (1, Image(4, 600), string.Empty))
                : this.WriteImages("84.lfw", "LFW84AVSC0010001", "HardwareInterfaceIdControlUnit=0x1234", (1, Image(1, 600), string.Empty));
            byte[] bytes = File.ReadAllBytes(file);
            // Every bit of the last byte is flipped. For a byte value b, the byte sum changes by
            // 255 − 2b, which is odd and therefore never zero.
            bytes[bytes.Length - 1] ^= 0xFF;
            File.WriteAllBytes(file, bytes);
            BootLoader8400 loader = i500 ? LoaderI500("01.02.03.04") : Loader8400();
            using (var line = new PseudoTerminal(loader.Serve))
            {
                Assert.Equal((false, -81), Download(file, "DiagnosisAdapter", download => ((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath)));
            }

            // Zero erasures proves the checksum is tested before any flash operation.
            Assert.Equal(0, loader.Units[0].Erasures);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnI500FirmwareIsLoadedWithItsEepromAndFpgaOverTheAdapterOrOnboardUsb(bool onboardUsb)
        {
            byte[] unit = Image(4, 600), eeprom = Image(5, 100), fpga = Image(6, 200);
            // Contents 1, 64 and 128 give Content=193. The minimum boot loader version is checked
            // against the unit, and the FPGA block size is set to 64 bytes.
            string file = this.WriteImages("i5.lfw", "LFWI5MA000010001", "CheckOptionUnitBootLoaderVersion=true\nBootLoaderOptionUnitIdentMinVersion=BLI501020000\nBytesPerBlockFpga=64", (1, unit, string.Empty), (64, eeprom, string.Empty), (128, fpga, string.Empty));
            BootLoader8400 loader = LoaderI500("01.02.03.04");
            // Exactly one transport exists per case; the other stays null, and the finally block
            // releases only the one that was created.
            PseudoTerminal line = onboardUsb ? null : new PseudoTerminal(loader.Serve);
            // loader.Answer replies to each USB frame, so the same unit state serves both
            // transports.
            USBDeviceInfo usb = onboardUsb ? USBDevice.Attach(UsbOnboard, "Lanrovel", "I5-1", loader.Answer) : null;
            try
            {
                // The onboard path is addressed as GUID_serial; the adapter path is addressed by
                // the pseudo-terminal's device name.
                Assert.Equal((true, 0), Download(file, onboardUsb ? "OnboardUsb" : "DiagnosisAdapter", download => ((IFirmwareDownloadConnect8400)download).Connect(onboardUsb ? UsbOnboard + "_I5-1" : line.SlavePath)));
            }
            finally
            {
                line?.Dispose();
                if (usb != null)
                {
                    USBDevice.Detach(usb);
                }
            }

            // Gateways 0, 6 and 7 must hold the unit, EEPROM and FPGA images in that order.
            Assert.Equal(new[] { unit, eeprom, fpga }, new byte[] { 0, 6, 7 }.Select(gateway => loader.Units[gateway].InternalFlash.ToArray()));
            // Every unit, including the EEPROM and FPGA gateways, is restarted exactly once.
            Assert.All(loader.Units.Values, loaded => Assert.Equal(1, loaded.Restarts));
        }

        [Fact]
        public void AnI500EepromLoadedAloneIsSavedFromAboveTheHardwareInformation()
        {
            // The stored bytes differ from the new EEPROM image, so the saved file can only come
            // from the device.
            byte[] eeprom = Image(5, 100), stored = Image(8, 100);
            string file = this.WriteImages("i5.lfw", "LFWI5MA000010001", string.Empty, (64, eeprom, string.Empty));
            BootLoader8400 loader = LoaderI500("01.02.03.04");
            // Places the old EEPROM content 1024 bytes above 0x200 in unit 0's memory; that is
            // where the saved file must be read from.
            Put(loader.Units[0], 0x200 + 1024, stored);
            using (var line = new PseudoTerminal(loader.Serve))
            {
                var provider = new FirmwareProvider();
                var firmware = (Firmwarei300)provider.OpenFirmware(file);
                // Setting StoreEepromFile before the download makes the strategy write the
                // device's current EEPROM to this path.
                firmware.StoreEepromFile = Path.Combine(this.folder, "eeprom.bin");
                IFirmwareDownload download = CommunicationHelper.GetFirmwareDownloadStrategy(firmware, "DiagnosisAdapter", provider);
                try
                {
                    Assert.True(((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath));
                    Assert.True(download.Download(firmware, CommunicationHelper.GetTimeouts(firmware, new ProgramConfiguration())));
                }
                finally
                {
                    download.Disconnect();
                }
            }

            Assert.Equal(eeprom, loader.Units[6].InternalFlash);
            // The saved file equals the bytes at 0x200 + 1024 and not the image just written to
            // gateway 6.
            Assert.Equal(stored, File.ReadAllBytes(Path.Combine(this.folder, "eeprom.bin")));
        }

        [Fact]
        public void AnOnboardUsbReadThatTimedOutLeavesTheNextAnswerToTheNextRead()
        {
            // This device echoes every frame back unchanged.
            USBDeviceInfo usb = USBDevice.Attach(UsbOnboard, "Lanrovel", "I5-1", frame => frame);
            var adapter = new UsbOnboardAdapter();
            try
            {
                Assert.Equal(0, adapter.Open("I5-1"));
                // Read and write timeouts of 200 ms make the first read give up quickly.
                adapter.SetReadWriteTimeouts(200, 200);
                // Nothing has been sent yet, so this read times out with zero bytes.
                Assert.Equal(0u, adapter.Read(3).Value);
                Assert.Equal(3u, adapter.Write(new byte[] { 1, 2, 3 }, 3).Value);
                // Waiting 300 ms, longer than the read timeout, lets the echo arrive while no read
                // is pending.
                Thread.Sleep(300);
                // The echo must not have been consumed by the earlier timed-out read; it goes to
                // this next read.
                Assert.Equal(new byte[] { 1, 2, 3 }, adapter.Read(3).Data);
            }
            finally
            {
                adapter.Close();
                USBDevice.Detach(usb);
            }
        }

        [Fact]
        public void AnI500BootLoaderOlderThanTheFirmwareAsksForIsRefused()
        {
            string file = this.WriteImages("i5.lfw", "LFWI5MA000010001", "CheckOptionUnitBootLoaderVersion=true\nBootLoaderOptionUnitIdentMinVersion=BLI501020000", (1, Image(4, 600), string.Empty));
            BootLoader8400 loader = LoaderI500("01.01.09.09");
            using (var line = new PseudoTerminal(loader.Serve))
            {
                Assert.Equal((false, -114), Download(file, "DiagnosisAdapter", download => ((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath)));
            }

            Assert.Equal(0, loader.Units[0].Erasures);
        }

        [Fact]
        public void An8400BootLoaderOutsideTheRangeItsImageNamesIsRefused()
        {
            // The variant suffix names variant 1, interface 0x1234 and a boot loader range
            // "Boot-4-9" that Loader8400's reported version lies outside.
            string file = this.WriteImages("84.lfw", "LFW84AVSC0010001", string.Empty, (1, Image(1, 600), ",1,0x1234,,Boot-4-9"));
            BootLoader8400 loader = Loader8400();
            using (var line = new PseudoTerminal(loader.Serve))
            {
                Assert.Equal((false, -114), Download(file, "DiagnosisAdapter", download => ((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath)));
            }

            Assert.Equal(0, loader.Units[0].Erasures);
        }

        [Fact]
        public void An8400WhoseLoaderGivesNoDeviceIdIsNotLoaded()
        {
            string file = this.WriteImages("84.lfw", "LFW84AVSC0010001", "HardwareInterfaceIdControlUnit=0x1234", (1, Image(1, 600), string.Empty));
            BootLoader8400 loader = Loader8400();
            // An empty Ekz makes the loader report no device identity.
            loader.Units[0].Ekz = string.Empty;
            using (var line = new PseudoTerminal(loader.Serve))
            {
                Assert.Equal((false, -108), Download(file, "DiagnosisAdapter", download => ((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath)));
            }

            Assert.Equal(0, loader.Units[0].Erasures);
        }

        [Fact]
        public void ASecondDownloadStopsWhenTheControlUnitNoLongerStartsItsLoader()
        {
            // Unlike the Download helper, this keeps one connected strategy for two downloads.
            string file = this.WriteImages("84.lfw", "LFW84AVSC0010001", "HardwareInterfaceIdControlUnit=0x1234", (1, Image(1, 600), string.Empty));
            BootLoader8400 loader = Loader8400();
            using (var line = new PseudoTerminal(loader.Serve))
            {
                var provider = new FirmwareProvider();
                IFirmware firmware = provider.OpenFirmware(file);
                IFirmwareDownload download = CommunicationHelper.GetFirmwareDownloadStrategy(firmware, "DiagnosisAdapter", provider);
                try
                {
                    Assert.True(((IFirmwareDownloadConnect8400)download).Connect(line.SlavePath));
                    Assert.True(download.Download(firmware, CommunicationHelper.GetTimeouts(firmware, new ProgramConfiguration())));
                    // Removing gateway 0 means the control unit no longer answers as a loader for
                    // the second attempt.
                    loader.Units.Remove(0);
                    Assert.False(download.Download(firmware, CommunicationHelper.GetTimeouts(firmware, new ProgramConfiguration())));
                    // The failure code is read from the same strategy after the second download.
                    Assert.Equal(-109, download.LastError);
                }
                finally
                {
                    download.Disconnect();
                }
            }
        }

        [Fact]
        public void TheBootLoaderFramesCarryTheCrc16IbmLowByteFirst()
        {
            // Nine ASCII digits followed by two zero bytes that receive the checksum.
            byte[] frame = Encoding.ASCII.GetBytes("123456789").Concat(new byte[2]).ToArray();
            // Computed over the first nine bytes, this gives 0xBB3D, the well-known CRC-16/ARC
            // check value for "123456789", stored low byte first.
            Assert.Equal(new byte[] { 0x3D, 0xBB }, Crc16Ibm.ComputeChecksumBytes(frame, 9));
            frame[9] = 0x3D;
            frame[10] = 0xBB;
            // CheckChecksum takes the whole frame, including its trailing two checksum bytes.
            Assert.True(Crc16Ibm.CheckChecksum(frame));
            // A single flipped bit in the payload must be detected.
            frame[4] ^= 0x01;
            Assert.False(Crc16Ibm.CheckChecksum(frame));
        }

        [Fact]
        public void AGlobalDriveFirmwareIsLoadedFromTheBatchLineOverTheComPortAfterAResetByDtr()
        {
            byte[] preLoader = Image(7, 32), exLoader = Image(8, 100), image = Image(9, 600);
            File.WriteAllBytes(Path.Combine(this.folder, "pre.bin"), preLoader);
            File.WriteAllBytes(Path.Combine(this.folder, "ex.bin"), exLoader);
            string file = Path.Combine(this.folder, "gd_9300.lfw");
            FirmwareLoaderProgram.WriteFirmware(file, "CpuId=0xC5\nCpuType=C167CR\nPreLoader=pre.bin\nExLoader=ex.bin\nFlashAcknowledge=0xAA\nFlashNak=0x55\n"
                + "CheckCtrlCardVersion=1\nSupportedCtrlCardVersion=3\nManufacturerId=0x0001\nDeviceId=0x22C4\nManufacturerIdAcknowledge=0xAA\nDeviceIdAcknowledge=0xAA\n"
                + "FlashIdBlock=0x07\nBaudRateAcknowledge=0x5A\nFlashBlockSize=256\nDownloadInfoOffset=64", "LFW93SV000010001", image);
            // The device uses the same CPU id, acknowledge bytes, flash ids, flash id block and
            // block size as the firmware settings, so every handshake step succeeds.
            var device = new GlobalDriveLoader { CpuId = 0xC5, ExLoaderSize = 100, Acknowledge = 0xAA, Nak = 0x55, ControlCard = 0x08, FlashIds = new ushort[] { 0x0001, 0x22C4 }, FlashIdBlock = 0x07, BlockSize = 256 };
            using (var line = new PseudoTerminal(device.Serve))
            {
                // Batch form: type, file, port, initial and download baud rates, then the log file
                // name.
                var (exitCode, output) = FirmwareLoaderProgram.Run(this.folder, $"GlobalDrive gd_9300.lfw {line.SlavePath} 9600 115200 run.log");
                // The failure message carries both the console output and run.log.
                Assert.True(exitCode == 0, output + File.ReadAllText(Path.Combine(this.folder, "run.log")));
            }

            Assert.Equal(preLoader.Concat(exLoader), device.PreLoader.Concat(device.ExLoader));
            // The index the device records after the switch to 115200.
            Assert.Equal(4, device.BaudRateIndex);
            // The batch line names no module number.
            string downloadInfo = DateTime.Now.ToString("MMM dd yyyy", CultureInfo.InvariantCulture).PadRight(14) + new string(' ', 14) + "gd".PadRight(14);
            // The image bytes 0–63 are kept, then the 42 bytes of download info at offset 64
            // replace bytes 64–105, then the rest follows. The 600 bytes are padded with 168 bytes
            // of 0xFE to 768, three blocks of 256.
            Assert.Equal(image.Take(64).Concat(Encoding.ASCII.GetBytes(downloadInfo)).Concat(image.Skip(106)).Concat(Enumerable.Repeat((byte)0xFE, 168)), device.Flash);
        }

        /// <summary>Opens the firmware, connects the strategy picked for it and downloads; gives the result and LastError.</summary>
        private static (bool Done, int LastError) Download(string file, string communication, Func<IFirmwareDownload, bool> connect)
        {
            // A fresh provider for every call, so no opened firmware is shared between tests.
            var provider = new FirmwareProvider();
            IFirmware firmware = provider.OpenFirmware(file);
            IFirmwareDownload download = CommunicationHelper.GetFirmwareDownloadStrategy(firmware, communication, provider);
            try
            {
                // If connecting fails, the assertion throws, and the finally block still
                // disconnects.
                Assert.True(connect(download));
                bool done = download.Download(firmware, CommunicationHelper.GetTimeouts(firmware, new ProgramConfiguration()));
                // LastError is read after Download, while the strategy is still connected.
                return (done, download.LastError);
            }
            finally
            {
                download.Disconnect();
            }
        }

        /// <summary>An 8400 control unit whose loader reports version 3.7 and hardware interface 0x1234.</summary>
        private static BootLoader8400 Loader8400()
        {
            var loader = new BootLoader8400(false);
            loader.Units[0].Ekz = "E84AVSCE";
            // The four info addresses the loader reports; the first points to the version block
            // written next.
            loader.Units[0].InfoAddresses = new uint[] { 0x100, 0x200, 0x300, 0x400 };
            // Four 32-bit values in the machine's byte order; the first two are version 3.7 and
            // the last is interface 0x1234.
            Put(loader.Units[0], 0x100, new uint[] { 3, 7, 1, 0x1234 }.SelectMany(BitConverter.GetBytes).ToArray());
            return loader;
        }

        /// <summary>An i500 option unit with its boot loader "BLI5" of the version, its EEPROM and FPGA.</summary>
        private static BootLoader8400 LoaderI500(string bootLoaderVersion)
        {
            var loader = new BootLoader8400(true);
            LoaderUnit unit = loader.Units[0];
            unit.Ekz = "I5MA";
            unit.InfoAddresses = new uint[] { 0x100, 0x200, 0x300, 0x400 };
            // The first info block holds two pointers, to the boot loader name at 0x500 and its
            // version at 0x510.
            Put(unit, 0x100, new uint[] { 0x500, 0x510 }.SelectMany(BitConverter.GetBytes).ToArray());
            // The third info block points to the firmware name at 0x520 and its version at 0x530.
            Put(unit, 0x300, new uint[] { 0x520, 0x530 }.SelectMany(BitConverter.GetBytes).ToArray());
            Put(unit, 0x500, Encoding.ASCII.GetBytes("BLI5\0"));
            Put(unit, 0x510, Encoding.ASCII.GetBytes(bootLoaderVersion));
            Put(unit, 0x520, Encoding.ASCII.GetBytes("I5FW\0"));
            Put(unit, 0x530, Encoding.ASCII.GetBytes("01.00.00.00"));
            Put(unit, 0x400, Encoding.ASCII.GetBytes("IOFW51AX1"));
            // Gateway 6 is the EEPROM unit and starts with default state.
            loader.Units[6] = new LoaderUnit();
            // The FPGA gateway has only three info addresses; the fourth is 0.
            loader.Units[7] = new LoaderUnit { Ekz = "FPGA", InfoAddresses = new uint[] { 0x100, 0x200, 0x300, 0 } };
            Put(loader.Units[7], 0x200, Encoding.ASCII.GetBytes("FPGA-I5-01"));
            return loader;
        }

        private static void Put(LoaderUnit unit, int address, byte[] bytes)
        {
            // Throws if the bytes run past the end of the unit's memory.
            bytes.CopyTo(unit.Memory, address);
        }

        /// <summary>A firmware image of the size, its bytes from the seed, with the load unit magic 1A2B3C4D at 0x200 where it is long enough.</summary>
        private static byte[] Image(int seed, int size)
        {
            // Byte i is (seed + i) × 7 truncated to a byte, so seed 1 starts 7, 14, 21 and
            // different seeds give distinguishable images.
            byte[] image = Enumerable.Range(seed, size).Select(i => (byte)(i * 7)).ToArray();
            // 0x204 (516) bytes are needed for the four-byte magic at 0x200, so the 600-byte
            // images get it and the shorter ones do not.
            if (size >= 0x204)
            {
                BitConverter.GetBytes(0x1A2B3C4Du).CopyTo(image, 0x200);
            }

            return image;
        }

        /// <summary>A boot-loader firmware file: the settings and an Image= line for each image, whose bytes follow one another.</summary>
        private string WriteImages(string name, string productCode, string settings, params (int Content, byte[] Data, string Variant)[] images)
        {
            string file = Path.Combine(this.folder, name);
            // Each image gives Image=content,length,byte sum followed by its variant suffix, which
            // starts with a comma when present.
            string lines = string.Concat(images.Select(image => $"\nImage={image.Content},{image.Data.Length},{image.Data.Sum(b => b)}{image.Variant}"));
            // Content= is the OR of all image contents, for example 1|64|128 = 193. The image data
            // are written in the order given.
            FirmwareLoaderProgram.WriteFirmware(file, $"Content={images.Aggregate(0, (content, image) => content | image.Content)}\n{settings}{lines}", productCode, images.SelectMany(image => image.Data).ToArray());
            return file;
        }
    }
}
