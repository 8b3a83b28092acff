/*
 * Gathers reactive state that other services own (the VPN connection, the selected key, user
 * options, password trials, command-line words, DNS filtering and policy) for the main window, and
 * forwards connect and disconnect to VpnConnection. Most properties hand out the owners' own
 * objects. Only IsDiagnosing and CLIProc are created here. Constructing the service also starts
 * the DNS filter status monitoring, without awaiting it.
 */
using System.Reactive.Linq;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Win.Updater;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The main window's view of the connection, the selected key, the options and the command
    /// line.
    /// </summary>
    public class MainService
    {
        private readonly VpnConnection vpn;

        public ReadOnlyReactivePropertySlim<ConnectionStatus> Status => vpn.Status;
        public ReadOnlyReactivePropertySlim<bool> IsManualDisconnecting => vpn.IsManualDisconnecting;
        /// <summary>
        /// These two are VpnConnection's own writable properties, so a value the window sets is the
        /// value the connection reads.
        /// </summary>
        public ReactivePropertySlim<bool> IsMonitoring => vpn.IsMonitoring;
        public ReactivePropertySlim<bool> IsFirstConnect => vpn.IsFirstConnect;
        public ReadOnlyReactivePropertySlim<NocErrorCode> NocErrorCode => vpn.NocErrorCode;
        /// <summary>
        /// True while the diagnosis runs.
        /// </summary>
        public ReactivePropertySlim<bool> IsDiagnosing { get; } = new(false);
        public IObservable<IRasKey?> SelectedRasKey { get; }
        public ReadOnlyReactivePropertySlim<bool> UsePassword { get; }
        public IObservable<bool> IsMaxPasswordTrialsExceeded { get; }
        /// <summary>
        /// These are the UserSetting properties themselves, so a toggle in the window changes the
        /// setting's value directly.
        /// </summary>
        public ReactivePropertySlim<bool> IsAutoStart { get; }
        public ReactivePropertySlim<bool> IsAutoConnect { get; }
        public ReactivePropertySlim<bool> IsVisibleOnTaskbar { get; }
        /// <summary>
        /// The last command-line word handed to this client.
        /// </summary>
        public ReadOnlyReactivePropertySlim<ProcRecievedEventArgs?> CLIProc { get; }
        public ReadOnlyReactivePropertySlim<DohStatus> DnsFilteringStatus { get; }
        public ReadOnlyReactivePropertySlim<bool> IsAppliedDnsFiltering { get; }
        public IObservable<bool> HasAnyDnsFilteringData { get; }
        public ReadOnlyReactivePropertySlim<bool> IsUnderAg { get; }
        public ReadOnlyReactivePropertySlim<bool> UseForceVpn { get; }
        public IObservable<bool> IsExcludedGlobalIpFromForcedVpn { get; }

        public MainService(VpnConnection vpn, RasKeySetting rasKeySetting, UserSetting setting, PasswordSettingService passwordSetting, LocalProcServer localProcServer, DnsFilterSettingService dnsFilter, ObservablePolicyStatus policyStatus)
        {
            this.vpn = vpn;
            SelectedRasKey = rasKeySetting.SelectedRasKey;
            UsePassword = setting.UsePassword;
            IsMaxPasswordTrialsExceeded = passwordSetting.IsMaxPasswordTrialsExceeded;
            IsAutoStart = setting.IsAutoStart;
            IsAutoConnect = setting.IsAutoConnect;
            IsVisibleOnTaskbar = setting.IsVisibleOnTaskbar;
            // The cast lets the property hold null until the first word arrives. The property
            // subscribes here, so each word received after this constructor runs becomes the
            // latest value even before the window binds to it.
            CLIProc = localProcServer.Received.Select(x => (ProcRecievedEventArgs?)x).ToReadOnlyReactivePropertySlim();
            DnsFilteringStatus = dnsFilter.DnsFilteringStatus;
            IsAppliedDnsFiltering = dnsFilter.IsAppliedDnsFiltering;
            HasAnyDnsFilteringData = dnsFilter.HasAnyDnsFilteringData;
            IsUnderAg = dnsFilter.IsUnderAg;
            UseForceVpn = policyStatus.UseForceVpn;
            IsExcludedGlobalIpFromForcedVpn = policyStatus.IsExcludedGlobalIpFromForcedVpn;
            // The DNS filter status is watched from the start of the client.
            _ = dnsFilter.StartDohStatusMonitoringAsync();
        }

        /// <summary>
        /// The connection's task is returned as is, so its exceptions reach the caller and nothing
        /// is caught here.
        /// </summary>
        public Task ConnectAsync()
        {
            return vpn.ConnectAsync();
        }

        public Task DisconnectAsync()
        {
            return vpn.DisconnectAsync();
        }
    }
}
