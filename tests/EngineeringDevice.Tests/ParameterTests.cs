/*
 * Checks parameter rules on offline TESTDRIVE devices, whose values live in the project rather
 * than on hardware. The tests cover mapping codes to indices, reading defaults until a value is
 * written, and rejecting values outside the description. Each test makes its own devices, so
 * written values do not carry over between tests.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;
using Xunit;

namespace EngineeringDevice.Tests
{
    /// <summary>The parameter model's rules, on offline devices (values kept in the project).</summary>
    public class ParameterTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Start runs each time; the Lazy makes
        /// every call after the first do nothing.
        /// </summary>
        public ParameterTests()
        {
            EngineeringSystem.Start();
        }

        private static ICodeParameterManager Parameters => SystemManager.GetService<ICodeParameterManager>();

        /// <summary>
        /// Every call creates a separate offline device with its own values.
        /// </summary>
        private static IDevice NewDrive() => SystemManager.GetService<IDeviceManager>().CreateDevice("TESTDRIVE");

        [Fact]
        public void ACodeIsTheParameterAtIndex5FFFLessTheCode()
        {
            IDevice device = NewDrive();

            ICodeParameter parameter = Parameters.GetCodeParameter(device, 2, 19);

            // Code 2, subindex 19 is index 0x5FFF - 2 = 0x5FFD. Looking up that index returns the
            // very same object.
            Assert.Equal((2, "C00002/19"), (parameter.Code, parameter.Id.IdString));
            Assert.Same(parameter, Parameters.GetParameter(device, new IndexId(0x5FFD, 19)));
            Assert.Equal("I5905:10", SystemManager.GetService<IIndexParameterManager>().GetIndexParameter(device, 0x5905, 10).Id.IdString);
            // Subindex 20 of code 2 is not in the description, so null is returned.
            Assert.Null(Parameters.GetCodeParameter(device, 2, 20));
            // Index 0x5905 exists but does not come back as a code parameter.
            Assert.Null(Parameters.GetParameter(device, new IndexId(0x5905, 10)) as ICodeParameter);
            Assert.NotNull(Parameters.GetParameter(device, new IndexId(0x2100, 0)));
            // The TESTDRIVE description holds exactly seven parameters.
            Assert.Equal(7, Parameters.GetParameters(device).Count);
        }

        [Fact]
        public void AnOfflineDeviceReadsItsDefaultsUntilAValueIsWritten()
        {
            IDevice device = NewDrive();
            IParameter gain = Parameters.GetParameter(device, new IndexId(0x2001, 1));

            Assert.Equal(12.5, Parameters.Read(gain).ParameterValue.Value);
            // The string "50.5" is parsed into the Double value 50.5.
            Assert.False(Parameters.Write(Parameters.CreateParameterValue(gain, "50.5")).HasError);

            Assert.Equal(50.5, Parameters.Read(gain).ParameterValue.Value);
            // A new drive still reads the default, so the write affected only the first device.
            Assert.Equal(12.5, Parameters.Read(Parameters.GetParameter(NewDrive(), gain.Id)).ParameterValue.Value);
            // Unlike the other parameters, code 2/19 gives an error when read offline.
            Assert.True(Parameters.Read(Parameters.GetCodeParameter(device, 2, 19)).HasError);
        }

        [Fact]
        public void AValueOutsideTheDescriptionIsInvalidAndNotWritten()
        {
            IDevice device = NewDrive();
            IParameter node = Parameters.GetCodeParameter(device, 9, 0);
            IParameter status = Parameters.GetParameter(device, new IndexId(0x5905, 10));

            // 64 lies just above the high limit of 63 checked below.
            Assert.False(Parameters.CreateParameterValue(node, 64).IsValid);
            Assert.False(Parameters.CreateParameterValue(node, "x").IsValid);
            Assert.True(Parameters.Write(Parameters.CreateParameterValue(node, 64)).HasError);
            Assert.Equal((ushort)63, ((ILinearValue)node.Option).HighLimit.Value);
            // The rejected write left the default of 1.
            Assert.Equal((ushort)1, Parameters.Read(node).ParameterValue.Value);

            // The status parameter accepts neither 1 nor, when written, 2, but it parses the text
            // "plcOpen safety".
            Assert.False(Parameters.CreateParameterValue(status, 1).IsValid);
            Assert.True(Parameters.Write(Parameters.CreateParameterValue(status, 2)).HasError);
            Assert.Equal("plcOpen safety", Parameters.Parse(status, "plcOpen safety").Value.ValueText);
            Assert.False(Parameters.Parse(node, "0").Successful);
            // Hex text is accepted where "0" is not. Compare returning 0 means "0x3F" equals the
            // byte 63.
            Assert.Equal(0, Parameters.Parse(node, "0x3F").Value.Compare(Parameters.CreateParameterValue(node, null, (byte)63)));
        }
    }
}
