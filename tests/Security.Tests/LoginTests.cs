/*
 * Logs in through the security service on drives whose answer in 0x5905:2 is preset, and checks
 * the DeviceAuthenticationResult each answer gives. LoginAnswered connects the drive, presets that
 * answer and stores the credentials on the connection, because the login takes the user and
 * password from there.
 */
using System.Diagnostics;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Model.Device;
using Xunit;

namespace Security.Tests
{
    /// <summary>Job 2: the login writes its command to 0x5905:1 and polls 0x5905:2 for the device's answer.</summary>
    [Collection("Security")]
    public class LoginTests
    {
        private readonly SecuritySystem system;

        public LoginTests(SecuritySystem system)
        {
            this.system = system;
        }

        private static ISecurityService Security => SystemManager.GetService<ISecurityService>();

        [Fact]
        public void TheLoginSendsTheCredentialsAndSucceedsOnTheDevicesAnswer()
        {
            IConnection connection = this.LoginAnswered(2, 8);

            Assert.Equal(DeviceAuthenticationResult.Success, Security.AuthenticateOnTheDevice(connection));

            // The command written to 0x5905:1 is L, the user name and the password, separated by
            // tabs.
            Assert.Equal("L\tService\tSecret123", SecuritySystem.Get(this.system.Connect(2), 0x5905, 1, ItemDataType.String));
        }

        [Fact]
        public void ARefusedLoginGivesInvalidCredentials()
        {
            Assert.Equal(DeviceAuthenticationResult.CredentialsInvalid, Security.AuthenticateOnTheDevice(this.LoginAnswered(3, 9)));
        }

        [Fact]
        public void ALoginTheDeviceLeavesRunningEndsAfterFiveSecondsWithAnError()
        {
            IConnection connection = this.LoginAnswered(4, 0);
            var watch = Stopwatch.StartNew();

            // An answer that leaves the command running makes the login wait until it gives up.
            // The range shows that the wait lasts at least five seconds and ends with a general
            // error rather than hanging.
            Assert.Equal(DeviceAuthenticationResult.GeneralErrorOccurred, Security.AuthenticateOnTheDevice(connection));

            Assert.InRange(watch.Elapsed.TotalSeconds, 5, 10);
        }

        private IConnection LoginAnswered(int drive, byte status)
        {
            IDevice device = this.system.Connect(drive);
            SecuritySystem.Set(device, 0x5905, 2, ItemDataType.Byte, status);
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(device);
            connection.Credentials = new Credentials("Service", "Secret123");
            return connection;
        }
    }
}
