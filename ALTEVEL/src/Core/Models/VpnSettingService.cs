using System.Collections.ObjectModel;
using System.Reactive.Linq;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Win.Updater;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The VPN settings screens' view of UserSetting and the installed keys.
    /// </summary>
    public class VpnSettingService
    {
        private readonly UserSetting setting;

        public ReactivePropertySlim<VpnType> VpnType => setting.VpnType;
        public ReactivePropertySlim<bool> UseProxy => setting.UseProxy;
        public ReactivePropertySlim<bool> UseBlockLocal => setting.UseBlockLocal;
        public ReactivePropertySlim<bool> UseUserSetting => setting.UseUserSetting;
        public ReadOnlyReactivePropertySlim<bool> UsePassword => setting.UsePassword;
        public ReadOnlyReactivePropertySlim<bool> UserSettingExists => setting.UserSettingExists;
        public ReactivePropertySlim<bool> IsVisibleOnTaskBar => setting.IsVisibleOnTaskbar;
        public ReactivePropertySlim<ProxyConfig> ProxySettings => setting.ProxySettings;
        public ReactivePropertySlim<bool> IsAutoStart => setting.IsAutoStart;
        public ReactivePropertySlim<bool> IsAutoConnectWhenSignIn => setting.IsAutoConnectWhenSignIn;
        public ReactivePropertySlim<bool> IsAutoConnect => setting.IsAutoConnect;
        public ObservableCollection<IRasKey> RasKeys { get; }

        /// <summary>
        /// Why login can't be used (no embedded browser), or an empty text.
        /// </summary>
        public IObservable<string> LoginWarnMessage { get; }

        /// <summary>
        /// False while the policy fixes the proxy host (or port).
        /// </summary>
        public ReactivePropertySlim<bool> CanChangeProxyHost { get; } = new(true);
        public ReactivePropertySlim<bool> CanChangeProxyPort { get; } = new(true);

        public VpnSettingService(UserSetting setting, RasKeySetting rasKeySetting, IPlatformInfo platformInfo)
        {
            this.setting = setting;
            RasKeys = rasKeySetting.RasKeys;
            LoginWarnMessage = Observable.Defer(() => Observable.Return(platformInfo.GetBrowserWarning() ?? string.Empty));
        }

        /// <summary>
        /// Starts the client with "connect" when the user signs in to Windows, or stops doing so.
        /// </summary>
        public void SetAutoStartWhenSignIn(bool enable)
        {
            setting.SetAutoStartWhenSignIn(enable);
        }
    }
}
