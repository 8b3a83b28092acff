using ALTEVEL.Core.Properties;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The client password: setting, changing and clearing it (a set password is checked first),
    /// and checking it before a connection. Only a salted hash is kept, in UserSetting.
    /// </summary>
    public class PasswordSettingService
    {
        /// <summary>
        /// 続けて間違えられる回数の上限
        /// </summary>
        public const int MaxPasswordTrials = 5;

        private readonly UserSetting setting;
        private readonly NotifyService notify;
        private readonly ReactivePropertySlim<bool> isSetPasswordSuccess = new(false);
        private readonly ReactivePropertySlim<bool> isPasswordValid = new(false);
        private readonly ReactivePropertySlim<bool> isMaxPasswordTrialsExceeded = new(false);
        private int failedTrials;

        public ReadOnlyReactivePropertySlim<bool> UsePassword => setting.UsePassword;
        public ReadOnlyReactivePropertySlim<bool> IsSetPasswordSuccess { get; }
        public ReadOnlyReactivePropertySlim<bool> IsPasswordValid { get; }
        public ReadOnlyReactivePropertySlim<bool> IsMaxPasswordTrialsExceeded { get; }

        public PasswordSettingService(UserSetting setting, NotifyService notify)
        {
            this.setting = setting;
            this.notify = notify;
            IsSetPasswordSuccess = isSetPasswordSuccess.ToReadOnlyReactivePropertySlim();
            IsPasswordValid = isPasswordValid.ToReadOnlyReactivePropertySlim();
            IsMaxPasswordTrialsExceeded = isMaxPasswordTrialsExceeded.ToReadOnlyReactivePropertySlim();
        }

        /// <summary>
        /// Sets newPassword when use is true, clears the password otherwise. While a password is
        /// set, currentPassword must match it, or nothing changes and the user is told.
        /// </summary>
        public async Task SetPasswordAsync(bool use, string? currentPassword, string? newPassword)
        {
            if (setting.UsePassword.Value && !setting.VerifyPassword(currentPassword))
            {
                isSetPasswordSuccess.Value = false;
                notify.NotifyError(Resources.err_passwd_unmatch);
                return;
            }
            setting.SetPassword(use ? newPassword : null);
            await setting.SaveOptionSetting();
            isSetPasswordSuccess.Value = true;
        }

        /// <summary>
        /// Checks the password entered before connecting. After MaxPasswordTrials wrong ones in a
        /// row, IsMaxPasswordTrialsExceeded turns true.
        /// </summary>
        public Task ValidatePasswordAsync(string? password)
        {
            var valid = setting.VerifyPassword(password);
            isPasswordValid.Value = valid;
            if (valid)
            {
                failedTrials = 0;
                return Task.CompletedTask;
            }
            failedTrials++;
            if (failedTrials >= MaxPasswordTrials)
            {
                isMaxPasswordTrialsExceeded.Value = true;
            }
            notify.NotifyError(Resources.err_passwd_unmatch);
            return Task.CompletedTask;
        }
    }
}
