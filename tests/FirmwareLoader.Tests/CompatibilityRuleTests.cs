/*
 * Checks the compatibility rules through CommunicationHelper. Each check writes a firmware file
 * with a comment, opens it through FirmwareProvider, and runs the minimal consistency check
 * against a single device value. Helper tests cover version comparison, port choice, memory
 * availability and turning parameter ids into codes. One temporary file per test instance is
 * overwritten for every firmware opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Implementations.Firmware;
using Lanrovel.OSLoader;
using Xunit;

namespace FirmwareLoader.Tests
{
    /// <summary>The rules by which a device's values decide whether it fits a firmware.</summary>
    public class CompatibilityRuleTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file at once; every OpenFirmware call in a test
        /// overwrites it.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(this.file);
        }

        [Fact]
        public void AnI9FirmwareNeedsTheTypeKeyBitsOfItsFamily()
        {
            IFirmware firmware = this.OpenFirmware("Variant=I950AE");
            // 0x19000950 fits I950AE, while 0x29000950, differing only in its highest hex digit,
            // fails with TypeKeyCheck.
            Assert.True(Check(firmware, CodeDescriptionTag.DeviceType, 0x19000950u).IsConsistent);
            Assert.Equal(CodeCheckErrors.TypeKeyCheck, Check(firmware, CodeDescriptionTag.DeviceType, 0x29000950u).Error);
            // With no DeviceType entry among the values, the error is TypeKeyMissing instead.
            Assert.Equal(CodeCheckErrors.TypeKeyMissing, Check(firmware, CodeDescriptionTag.HwRevision, 1u).Error);
            // The flag is static and turns the check off for every caller. It is reset afterwards,
            // but a failing assertion in between leaves it on.
            FirmwareLoaderStartUp.DisableCodeBasedChecks = true;
            Assert.True(Check(firmware, CodeDescriptionTag.DeviceType, 0x29000950u).IsConsistent);
            FirmwareLoaderStartUp.DisableCodeBasedChecks = false;

            IFirmware thlc = this.OpenFirmware("Variant=I750AE");
            Assert.True(Check(thlc, CodeDescriptionTag.DeviceType, 0x69075123u).IsConsistent);
            // For I750AE, 0x69070000 differs from the fitting value only in its lowest four hex
            // digits, and still fails.
            Assert.Equal(CodeCheckErrors.TypeKeyCheck, Check(thlc, CodeDescriptionTag.DeviceType, 0x69070000u).Error);
        }

        [Fact]
        public void OtherFamiliesCompareTheFirstCharactersOfTheirType()
        {
            IFirmware firmware = this.OpenFirmware("Variant=PPC500");
            // PPC500 fits a device named PPC900, but not a DeviceType of E94AVS, which CX00AB does
            // fit.
            Assert.True(Check(firmware, CodeDescriptionTag.DevName, "PPC900").IsConsistent);
            Assert.Equal(CodeCheckErrors.TypeKeyCheck, Check(firmware, CodeDescriptionTag.DeviceType, "E94AVS").Error);
            Assert.True(Check(this.OpenFirmware("Variant=CX00AB"), CodeDescriptionTag.DeviceType, "E94AVS").IsConsistent);
        }

        [Fact]
        public void VersionsPortsAndMemoryFollowTheDevicesValues()
        {
            // "V01.02.03 Release" matches 1.2.3, while "1.2" does not match 1.2.0.
            Assert.True(CommunicationHelper.CheckFwVersionVsVersionAfterDownload("V01.02.03 Release", "1.2.3"));
            Assert.False(CommunicationHelper.CheckFwVersionVsVersionAfterDownload("1.2", "1.2.0"));
            Assert.True(CommunicationHelper.UseOldPort(new Dictionary<CodeDescriptionTag, object> { { CodeDescriptionTag.ModuleSwVersion, "1.0.3.7" } }));
            Assert.False(CommunicationHelper.UseOldPort(new Dictionary<CodeDescriptionTag, object> { { CodeDescriptionTag.ModuleSwVersion, "1.0.4.0" } }));
            // A BackupRestore byte of 0 means no memory is available, and 1 means there is.
            Assert.False(CommunicationHelper.CheckMemoryAvailable(Results(CodeDescriptionTag.BackupRestore, (byte)0)));
            Assert.True(CommunicationHelper.CheckMemoryAvailable(Results(CodeDescriptionTag.BackupRestore, (byte)1)));
            // Without the flag, the index becomes a code: 0x5FFF is 24575, and 24575 - 24537 = 38.
            // With the flag, the index 24537 is returned unchanged.
            Assert.Equal(38, CommunicationHelper.Id2Code("device.par_24537_0_UInt", false));
            Assert.Equal(24537, CommunicationHelper.Id2Code("device.par_24537_0_UInt", true));
            // The subcode is the number after "s", here 2.
            Assert.Equal(2, CommunicationHelper.Id2SubCode("device.pari24537s2d1"));
        }

        private static ConsistentCheckResult Check(IFirmware firmware, CodeDescriptionTag tag, object value)
        {
            // All checks go through the same call, with "Controller" and null as the last two
            // arguments.
            return CommunicationHelper.MinimalConsistentCheck(firmware, Results(tag, value), "Controller", null);
        }

        private static Dictionary<CodeDescriptionTag, IResult<IItemDefinition, object>> Results(CodeDescriptionTag tag, object value)
        {
            // The value is wrapped in a result with no item definition.
            return new Dictionary<CodeDescriptionTag, IResult<IItemDefinition, object>> { { tag, new Result<IItemDefinition, object>(null, value) } };
        }

        private IFirmware OpenFirmware(string comment)
        {
            // The comment holds the Variant that the rules compare against.
            FirmwareLoaderProgram.WriteFirmware(this.file, comment);
            return new FirmwareProvider().OpenFirmware(this.file);
        }
    }
}
