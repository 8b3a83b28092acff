/*
 * Tests that user options and the app password go through UserSetting to its file and back. A
 * fresh UserSetting over the same data folder is the proof of saving. The password tests cover
 * setting, changing with the current password only, clearing, and the limit on wrong tries before
 * a connection.
 */
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Tests.Core
{
    public class SettingsTests
    {
        [Fact]
        public async Task SavedOptionsAreReadBackByANewUserSetting()
        {
            using var client = new CoreClient();
            // The service is built on client.Setting, so values set through it are what
            // SaveOptionSetting writes.
            var service = new VpnSettingService(client.Setting, client.Keys, new TestPlatform());
            service.VpnType.Value = VpnType.OpenVpnTun;
            service.UseBlockLocal.Value = true;
            service.UseProxy.Value = true;
            service.ProxySettings.Value = new ProxyConfig { Host = "proxy.local", Port = 3128, User = "u", PlainPassword = "p" };
            service.IsAutoConnect.Value = true;
            await client.Setting.SaveOptionSetting(false);
            // Saving with false leaves UserSettingExists false; only the save with true below
            // marks the setting as present.
            Assert.False(service.UserSettingExists.Value);
            await client.Setting.SaveOptionSetting(true);

            var loaded = new UserSetting(client.Data);
            Assert.Equal(VpnType.OpenVpnTun, loaded.VpnType.Value);
            Assert.True(loaded.UseBlockLocal.Value);
            Assert.True(loaded.UseProxy.Value);
            Assert.Equal(("proxy.local", 3128, "u", "p"), (loaded.ProxySettings.Value.Host, loaded.ProxySettings.Value.Port, loaded.ProxySettings.Value.User, loaded.ProxySettings.Value.PlainPassword));
            Assert.True(loaded.IsAutoConnect.Value);
            Assert.True(loaded.UserSettingExists.Value);
        }

        [Fact]
        public async Task PasswordIsSetChangedOnlyWithTheCurrentOneAndCleared()
        {
            using var client = new CoreClient();
            var service = client.Password;

            // A null current password is accepted when no password has been set yet.
            await service.SetPasswordAsync(true, null, "abc123");
            Assert.True(service.IsSetPasswordSuccess.Value);
            Assert.True(service.UsePassword.Value);
            // The plain password must never appear in the saved settings file.
            Assert.DoesNotContain("abc123", File.ReadAllText(Path.Combine(client.Data.UserDataDir.FullName, "usersetting.json")));

            // A wrong current password fails, raises one notice and leaves the old password in
            // force.
            await service.SetPasswordAsync(true, "wrong1", "zzz999");
            Assert.False(service.IsSetPasswordSuccess.Value);
            Assert.Single(client.Notices);
            Assert.True(client.Setting.VerifyPassword("abc123"));

            await service.SetPasswordAsync(true, "abc123", "zzz999");
            Assert.True(service.IsSetPasswordSuccess.Value);
            var loaded = new UserSetting(client.Data);
            Assert.True(loaded.VerifyPassword("zzz999"));
            Assert.False(loaded.VerifyPassword("abc123"));

            // Turning the password off takes the current password and an empty new one, and the
            // off state is saved too.
            await service.SetPasswordAsync(false, "zzz999", "");
            Assert.True(service.IsSetPasswordSuccess.Value);
            Assert.False(service.UsePassword.Value);
            Assert.False(new UserSetting(client.Data).UsePassword.Value);
        }

        [Fact]
        public async Task WrongPasswordsBeforeConnectingStopAtTheLimit()
        {
            using var client = new CoreClient();
            var service = client.Password;
            await service.SetPasswordAsync(true, null, "abc123");
            var exceeded = false;
            service.IsMaxPasswordTrialsExceeded.Subscribe(x => exceeded = x);

            // The loop makes MaxPasswordTrials - 1 wrong tries; with a limit of 5, that is four
            // misses, which stay under the limit.
            for (var i = 1; i < PasswordSettingService.MaxPasswordTrials; i++)
            {
                await service.ValidatePasswordAsync("nope");
            }
            // The right password after the misses is accepted; because the next MaxPasswordTrials
            // - 1 misses still do not exceed the limit, a success must reset the count.
            await service.ValidatePasswordAsync("abc123");
            Assert.True(service.IsPasswordValid.Value);
            for (var i = 1; i < PasswordSettingService.MaxPasswordTrials; i++)
            {
                await service.ValidatePasswordAsync("nope");
            }
            Assert.False(service.IsPasswordValid.Value);
            Assert.False(exceeded);
            // This miss is the MaxPasswordTrials-th one since the reset, and it sets the exceeded
            // flag.
            await service.ValidatePasswordAsync("nope");
            Assert.True(exceeded);
        }

    }
}
