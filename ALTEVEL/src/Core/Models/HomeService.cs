/*
 * Gathers what the home screen binds to into one object. Most members pass a property or call
 * straight through to the VPN connection, user settings, password, key or DNS filter services.
 * Only Status is computed here, from the connection's status together with whether the machine is
 * under the AG.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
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
        private readonly DnsFilterSettingService dnsFilter;

        /// <summary>
        /// The connection's status; under the AG, while not connecting or connected,
        /// AgFilteringReady.
        /// </summary>
        public ReadOnlyReactivePropertySlim<ConnectionStatus> Status { get; }
        public ReactivePropertySlim<RasSequence> SelectedRasSeq { get; }
        /// <summary>
        /// The key service's own list, so changes there show here at once.
        /// </summary>
        public ObservableCollection<RasKeyViewInfo> RasKeys => rasKeySettingService.RasKeyViewInfoList;
        public IObservable<bool> IsDisconnecting => vpn.IsDisconnecting;
        public IObservable<bool> IsMonitoring => vpn.IsMonitoring;
        /// <summary>
        /// The connection's writable property itself, so setting it here changes the connection's
        /// value.
        /// </summary>
        public ReactivePropertySlim<bool> IsFirstConnect => vpn.IsFirstConnect;
        public ReadOnlyReactivePropertySlim<bool> UsePassword => setting.UsePassword;
        public ReadOnlyReactivePropertySlim<bool> IsPasswordValid => passwordSetting.IsPasswordValid;
        public ReadOnlyReactivePropertySlim<NocErrorCode> NocErrorCode => vpn.NocErrorCode;
        public ReadOnlyReactivePropertySlim<DohStatus> DnsFilteringStatus => dnsFilter.DnsFilteringStatus;
        public ReadOnlyReactivePropertySlim<bool> IsUnderAg => dnsFilter.IsUnderAg;
        /// <summary>
        /// The same property as IsUnderAg.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsUnderAgFromDnsFilter => dnsFilter.IsUnderAg;
        public IObservable<string> DohErrorMessage => dnsFilter.DohErrorMessage;
        public IObservable<string> AgIp => dnsFilter.AgIp;
        public IObservable<bool> IsExcludedGlobalIpFromForcedVpn { get; }

        public HomeService(VpnConnection vpn, RasKeySetting rasKeySetting, UserSetting setting, PasswordSettingService passwordSetting, RasKeySettingService rasKeySettingService, DnsFilterSettingService dnsFilter, ObservablePolicyStatus policyStatus)
        {
            this.vpn = vpn;
            this.setting = setting;
            this.passwordSetting = passwordSetting;
            this.rasKeySettingService = rasKeySettingService;
            this.dnsFilter = dnsFilter;
            // The key setting's own property, so a selection made here changes the selected key
            // that connects use.
            SelectedRasSeq = rasKeySetting.SelectedRasSeq;
            // While under the AG, a stopped or failed status reads as AgFilteringReady, but
            // Connecting or Connected passes through; when not under the AG, the status passes
            // through unchanged. The start value is the raw status. Both sources push their
            // current value on subscription, so the combined value replaces it at once.
            Status = vpn.Status
                .CombineLatest(dnsFilter.IsUnderAg, (status, underAg) => underAg && !status.ConnectingOrConnected() ? ConnectionStatus.AgFilteringReady : status)
                .ToReadOnlyReactivePropertySlim(vpn.Status.Value);
            IsExcludedGlobalIpFromForcedVpn = policyStatus.IsExcludedGlobalIpFromForcedVpn;
        }

        /// <summary>
        /// manual: the user pressed connect.
        /// </summary>
        public Task ConnectAsync(bool manual = false)
        {
            // The manual flag is only written to the connection's log; a connect made while one is
            // running or with no key selected does nothing.
            return vpn.ConnectAsync(manual);
        }

        public Task DisconnectAsync()
        {
            // Uses the default manual = true, so a home-screen disconnect counts as the user's
            // unless options are being applied.
            return vpn.DisconnectAsync();
        }

        public Task RemoveRasKey(RasSequence seq)
        {
            return rasKeySettingService.RemoveRasKey(seq);
        }

        public void ResetAutoConnectOptions()
        {
            // Forwards to the user settings.
            setting.ResetAutoConnectOptions();
        }

        public Task SaveOptionSetting()
        {
            return setting.SaveOptionSetting();
        }

        public Task FixDnsFilteringErrorAsync(DohStatus status)
        {
            // Hands the failing DNS filtering status to the DNS filter service to fix.
            return dnsFilter.FixDnsFilteringErrorAsync(status);
        }

        public Task ValidatePasswordAsync(string? password)
        {
            // The result is read from IsPasswordValid, not from the returned task.
            return passwordSetting.ValidatePasswordAsync(password);
        }
    }
}
