using System.Collections.ObjectModel;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Entity;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The home screen's view of the connection, the keys, the password check and the options.
    /// </summary>
    public class HomeService
    {
        private readonly VpnConnection vpn;
        private readonly UserSetting setting;
        private readonly PasswordSettingService passwordSetting;
        private readonly RasKeySettingService rasKeySettingService;

        public ReadOnlyReactivePropertySlim<ConnectionStatus> Status => vpn.Status;
        public ReactivePropertySlim<RasSequence> SelectedRasSeq { get; }
        public ObservableCollection<RasKeyViewInfo> RasKeys => rasKeySettingService.RasKeyViewInfoList;
        public IObservable<bool> IsDisconnecting => vpn.IsDisconnecting;
        public IObservable<bool> IsMonitoring => vpn.IsMonitoring;
        public ReactivePropertySlim<bool> IsFirstConnect => vpn.IsFirstConnect;
        public ReadOnlyReactivePropertySlim<bool> UsePassword => setting.UsePassword;
        public ReadOnlyReactivePropertySlim<bool> IsPasswordValid => passwordSetting.IsPasswordValid;
        public ReadOnlyReactivePropertySlim<NocErrorCode> NocErrorCode => vpn.NocErrorCode;

        public HomeService(VpnConnection vpn, RasKeySetting rasKeySetting, UserSetting setting, PasswordSettingService passwordSetting, RasKeySettingService rasKeySettingService)
        {
            this.vpn = vpn;
            this.setting = setting;
            this.passwordSetting = passwordSetting;
            this.rasKeySettingService = rasKeySettingService;
            SelectedRasSeq = rasKeySetting.SelectedRasSeq;
        }

        /// <summary>
        /// manual: the user pressed connect.
        /// </summary>
        public Task ConnectAsync(bool manual = false)
        {
            return vpn.ConnectAsync(manual);
        }

        public Task DisconnectAsync()
        {
            return vpn.DisconnectAsync();
        }

        public Task RemoveRasKey(RasSequence seq)
        {
            return rasKeySettingService.RemoveRasKey(seq);
        }

        public void ResetAutoConnectOptions()
        {
            setting.ResetAutoConnectOptions();
        }

        public Task SaveOptionSetting()
        {
            return setting.SaveOptionSetting();
        }

        public Task ValidatePasswordAsync(string? password)
        {
            return passwordSetting.ValidatePasswordAsync(password);
        }
    }
}
