/*
 * Checks the password rules of IsValidPassword and the password change written to the device.
 * LoggedIn connects a drive, presets the device's answer in 0x5905:2 and stores the credentials on
 * the connection. The current user name and the change command are both taken from those
 * credentials.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Model.Device;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Job 3: the password rules, then the change on the device (0x5905:1, answered in 0x5905:2).
    /// ChangePasswordForm itself holds WPF password boxes and does not run under Mono.
    /// </summary>
    [Collection("Security")]
    public class PasswordTests
    {
        private readonly SecuritySystem system;

        public PasswordTests(SecuritySystem system)
        {
            this.system = system;
        }

        private static ISecurityService Security => SystemManager.GetService<ISecurityService>();

        [Fact]
        public void AValidPasswordIsWrittenForTheLoggedInUser()
        {
            IDevice device = this.LoggedIn(5, 32);

            Assert.True(Security.IsValidPassword("NewSecret1", Security.GetCurrentUsername(device), out string message));
            Assert.False(Security.ChangePassword(device, "NewSecret1").HasError);

            // The change command has the same form as the login command: C, the current user name
            // and the new password, separated by tabs.
            Assert.Equal("C\tService\tNewSecret1", SecuritySystem.Get(device, 0x5905, 1, ItemDataType.String));
        }

        [Theory]
        [InlineData("Ab1cdef", "at least 8 characters")]
        [InlineData("MyService1", "must not contain the user name")]
        [InlineData("abcdefg1", "upper-case letter")]
        [InlineData("ABCDEFG1", "lower-case letter")]
        [InlineData("Abcdefgh", "digit")]
        public void EachBrokenRuleGivesItsMessage(string password, string rule)
        {
            // Each password breaks exactly one rule. "MyService1" is refused for containing the
            // user name "service", so that check ignores case.
            Assert.False(Security.IsValidPassword(password, "service", out string message));
            Assert.Contains(rule, message);
        }

        [Fact]
        public void APasswordTheDeviceRefusesGivesTheDevicesReason()
        {
            IDevice device = this.LoggedIn(6, 35);

            // A refused change comes back as an error object whose text gives the device's reason.
            Assert.Contains("password rules", Security.ChangePassword(device, "NewSecret1").ErrorObject.ToString());
        }

        private IDevice LoggedIn(int drive, byte answer)
        {
            IDevice device = this.system.Connect(drive);
            SecuritySystem.Set(device, 0x5905, 2, ItemDataType.Byte, answer);
            SystemManager.GetService<IConnectionManager>().GetConnection(device).Credentials = new Credentials("Service", "Secret123");
            return device;
        }
    }
}
