using System.Linq;
using MadWizard.WinUSBNet;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Xunit;

namespace Soltano.Tests
{
    public class UsbDriverTests
    {
        /// <summary>
        /// Connection ids are built from these GUIDs as GUID + "_" + serial, for example
        /// LanrovelGuid + "_L-1".
        /// </summary>
        private const string LanrovelGuid = "{40EEA1EB-EF67-4D6A-AB0B-8BB588598704}";
        private const string OtherGuid = "{5261c465-171d-4943-909a-d71680585127}";

        [Fact]
        public void LanrovelDevices_AreScannedConnectedReadAndWritten_ThroughHashedFrames()
        {
            // The scan below lists L-1 and S-2 but leaves out X-1, which shares the Lanrovel GUID
            // and differs from L-1 in its second argument.
            var devices = new[]
            {
                USBDevice.Attach(LanrovelGuid, "Lanrovel", "L-1", Drivers.DeviceFile),
                USBDevice.Attach(LanrovelGuid, "Other", "X-1", Drivers.DeviceFile),
                USBDevice.Attach(OtherGuid, "Other", "S-2", Drivers.DeviceFile),
            };
            try
            {
                // Written before Load and Initialize, so the driver finds its settings when it
                // starts.
                Drivers.Configure("Soltano.Driver.UsbHash.xml", "TxTimeout=\"5000\" RxTimeout=\"1000\" RxTimeoutGCI=\"2000\" UseGciKeepAlive=\"0\" RxDelayTime=\"1\"");
                var driver = Drivers.Load("Soltano.Driver.UsbHash");
                Assert.True(driver.Initialize().Success);
                Assert.Equal(new[] { LanrovelGuid + "_L-1", OtherGuid + "_S-2" }, driver.Scan("").AvailableConnections);

                var connection = LanrovelGuid + "_L-1";
                var parameter = new DrvParameter(connection, 1, 8192, 3, (ushort)VTTypes.UINT32);
                Assert.True(driver.Connect(connection).Success);
                // The device file gives 70000 for index 8192, subindex 3. After writing 5, a
                // second read returns 5.
                Assert.Equal(70000u, driver.ReadParameter(parameter).Value);
                Assert.True(driver.WriteParameter(new DrvWriteParameterRequest(parameter, 5u)).Success);
                Assert.Equal(5u, driver.ReadParameter(parameter).Value);
                Assert.True(driver.Disconnect(connection).Success);
                driver.Shutdown();
            }
            finally
            {
                foreach (var device in devices)
                    USBDevice.Detach(device);
            }
        }

        [Fact]
        public void AnswerShorterThanItsHash_FailsTheConnectAsATimeout()
        {
            // A one-byte answer is shorter than its hash, and the connect fails as a command
            // timeout, not as invalid data.
            AnAnswer_FailsTheConnect(request => new byte[] { 1 }, DriverResult.LLDD_RESULT_COMMAND_TIMEOUT);
        }

        [Fact]
        public void AnswerWhoseHashDoesNotMatch_FailsTheConnect()
        {
            // the request echoed as a response, its hash left as it was
            AnAnswer_FailsTheConnect(request => request.Select((value, i) => i == 0 ? (byte)1 : i == 2 ? (byte)0x80 : value).ToArray(), LanrovelErrorCodes.ErrDataInvalid);
        }

        private static void AnAnswer_FailsTheConnect(System.Func<byte[], byte[]> answer, uint errorCode)
        {
            // Serial L-3 answers through the given function instead of the device file.
            var device = USBDevice.Attach(LanrovelGuid, "Lanrovel", "L-3", answer);
            try
            {
                Drivers.Configure("Soltano.Driver.UsbHash.xml", "TxTimeout=\"5000\" RxTimeout=\"1000\" RxTimeoutGCI=\"2000\" UseGciKeepAlive=\"0\" RxDelayTime=\"1\"");
                var driver = Drivers.Load("Soltano.Driver.UsbHash");
                Assert.True(driver.Initialize().Success);
                Assert.Equal(errorCode, driver.Connect(LanrovelGuid + "_L-3").ErrorCode);
                driver.Shutdown();
            }
            finally
            {
                USBDevice.Detach(device);
            }
        }
    }
}
