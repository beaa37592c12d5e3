/*
 * Checks how EncodedTypeEquator8400 classifies type code strings. Null matches no variant, and a
 * ProtecSL code is not taken for an SL one. GetDeviceModuleForMotec maps codes to modules and
 * gives None both for an unrecognised letter and for null.
 */
using Lanrovel.Engineering.Device8400.Strategies;
using Xunit;

namespace Drive8400.Tests
{
    public sealed class EncodedTypeTests
    {
        [Fact]
        public void VariantsAndMotecModulesAreToldByTheirTypeCodes()
        {
            string none = null;
            Assert.False(EncodedTypeEquator8400.Is8400BL(none) || EncodedTypeEquator8400.Is8400Motec(none) || EncodedTypeEquator8400.Is8400Protec(none));
            Assert.True(EncodedTypeEquator8400.Is8400ProtecSL("E84DFGSL"));
            Assert.False(EncodedTypeEquator8400.Is8400SL("E84DFGSL"));
            Assert.True(EncodedTypeEquator8400.Is8400Motec("E84DFYER"));

            // The first two codes differ only in the letter after the dot: N maps to EtherCat and
            // J to EtherCatSafety.
            Assert.Equal(MotecDeviceModule.EtherCat, EncodedTypeEquator8400.GetDeviceModuleForMotec("E84DGFCT.N."));
            Assert.Equal(MotecDeviceModule.EtherCatSafety, EncodedTypeEquator8400.GetDeviceModuleForMotec("E84DGFCT.J."));
            Assert.Equal(MotecDeviceModule.MotecTcpIp, EncodedTypeEquator8400.GetDeviceModuleForMotec("E84DGFCF.N."));
            Assert.Equal(MotecDeviceModule.EtherNet, EncodedTypeEquator8400.GetDeviceModuleForMotec("E84DFYCEO"));
            Assert.Equal(MotecDeviceModule.StandardTerminal, EncodedTypeEquator8400.GetDeviceModuleForMotec("E84DGDVS"));
            Assert.Equal(MotecDeviceModule.None, EncodedTypeEquator8400.GetDeviceModuleForMotec("E84DGFCZ.N."));
            Assert.Equal(MotecDeviceModule.None, EncodedTypeEquator8400.GetDeviceModuleForMotec(null));
        }
    }
}
