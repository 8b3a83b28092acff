/*
 * Holds the client policy settings screen: it copies the VPN type and the proxy, block-local and
 * user-setting switches from VpnSettingService into local reactive properties and lets commands
 * pick a VPN type. It also tracks whether those values changed. ApplyCommand writes the local
 * values back to the service, saves them, reconnects and returns to the home view. Policy
 * responses from ClientPolicyController decide which switches the user may change, and they also
 * clear the dirty flag, once for the current policy and again on each update.
 */
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity.Response;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Win.Client.Extensions;
using MahApps.Metro;
using Microsoft.Win32;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Security.Cryptography;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Win.Client.ViewModels {
    public class ClientPolicySettingViewModel : MainViewViewModel {
        /// <summary>
        /// Set from the policy's UseForceVpn; DistinctUntilChanged means writing the same value
        /// again raises no notification.
        /// </summary>
        public ReactivePropertySlim<bool> IsForcedVpn { get; } = new (mode: ReactivePropertyMode.DistinctUntilChanged);
        public ReactiveProperty<VpnType> VpnType { get; }
        public ReactiveProperty<bool> HasValidProxyHost { get; }
        public IReadOnlyReactiveProperty<bool> UseProxy { get; }
        public IReadOnlyReactiveProperty<bool> UseBlockLocal { get; }
        public IReadOnlyReactiveProperty<bool> UseUserSetting { get; }
        public ReactiveCommand<string> NavigateCommand { get; } = new ReactiveCommand<string>();
        public AsyncReactiveCommand<bool?> VpnTypeWireGuardCommand { get; }
        public AsyncReactiveCommand<bool?> VpnTypeIkev2Command { get; }
        public AsyncReactiveCommand<bool?> VpnTypeOvpnCommand { get; }
        public AsyncReactiveCommand<bool?> VpnTypeOvpnTunCommand { get; }
        public AsyncReactiveCommand<bool?> VpnTypeAutoCommand { get; }
        public AsyncReactiveCommand ApplyCommand { get; }
        public IObservable<bool> IsProxySettingAvailable { get; }
        /// <summary>
        /// Starts true so the switch is editable until a policy that fixes UseBlockLocal arrives.
        /// </summary>
        public ReactivePropertySlim<bool> CanChangeBlockLoacl { get; } = new (initialValue: true, mode: ReactivePropertyMode.DistinctUntilChanged);
        public ReactivePropertySlim<bool> CanChangeUseUserSetting { get; } = new(initialValue: true, mode: ReactivePropertyMode.DistinctUntilChanged);
        public ReactivePropertySlim<bool> CanChangeUseProxy { get; } = new(initialValue: true, mode: ReactivePropertyMode.DistinctUntilChanged);
        public ReactiveProperty<bool> IsDirty { get; }
        public ReadOnlyReactivePropertySlim<bool> UserSettingExists { get; }
        /// <summary>
        /// Feeds false into the merged stream behind IsDirty, which is how ResetDirty clears it.
        /// </summary>
        private Subject<bool> ResetIsDirtySubject { get; }

        public ClientPolicySettingViewModel(VpnSettingService service, IRegionManager regionManager, NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator, AocUserHttpClient client, ClientPolicyController policyController, UserSetting setting, HomeService homeService, VpnConnection vpn) : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client) {
            VpnType = service.VpnType.ToReactiveProperty();
            UseProxy = service.UseProxy.ToReactiveProperty().AddTo(Disposable);
            UseBlockLocal = service.UseBlockLocal.ToReactiveProperty().AddTo(Disposable);
            UseUserSetting = service.UseUserSetting.ToReactiveProperty().AddTo(Disposable);
            UserSettingExists = service.UserSettingExists;

            // True when the proxy host is non-empty. It is seeded with the current host so the
            // value is right before ProxySettings emits again; a host of "" gives false.
            HasValidProxyHost = service.ProxySettings.Select(x => !string.IsNullOrEmpty(x.Host)).ToReactiveProperty(!string.IsNullOrEmpty(service.ProxySettings.Value.Host)).AddTo(Disposable);
            // Becomes true only while the host is valid and the policy lets the user change the
            // proxy. Results are delivered on the UI dispatcher.
            IsProxySettingAvailable = new IObservable<bool>[] { HasValidProxyHost, CanChangeUseProxy }.CombineLatestValuesAreAllTrue().ObserveOnUIDispatcher();
            VpnTypeWireGuardCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            // Each VPN type command ignores its bool? parameter and only sets VpnType, and that
            // change reaches IsDirty.
            VpnTypeWireGuardCommand.Subscribe(async _ => VpnType.Value = ALTEVEL.Core.Enums.VpnType.WireGuard).AddTo(Disposable);
            VpnTypeIkev2Command = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeIkev2Command.Subscribe(async _ => VpnType.Value = ALTEVEL.Core.Enums.VpnType.IKEv2).AddTo(Disposable);
            VpnTypeOvpnCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeOvpnCommand.Subscribe(async _ => VpnType.Value = ALTEVEL.Core.Enums.VpnType.OpenVpn).AddTo(Disposable);
            VpnTypeOvpnTunCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeOvpnTunCommand.Subscribe(async _ => VpnType.Value = ALTEVEL.Core.Enums.VpnType.OpenVpnTun).AddTo(Disposable);
            VpnTypeAutoCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeAutoCommand.Subscribe(async _ => VpnType.Value = ALTEVEL.Core.Enums.VpnType.Auto).AddTo(Disposable);
            // The parameter is the region view name to show, and the new view slides in from the
            // left.
            NavigateCommand.Subscribe(x => {
                NavigationParameters parameters = new() {
                    {"Transition", ALTEVEL.Core.Enums.TransitionType.SlideHorizontalRightFromLeft}
                };
                RegionNavigationService.RequestNavigate(x, parameters);
            });

            ResetIsDirtySubject = new Subject<bool>().AddTo(Disposable);
            IsDirty = new ReactiveProperty<bool>().AddTo(Disposable);
            // IsDirty follows the latest emission from any of these merged streams, so an edit to
            // any of the four settings updates it and ResetDirty sets it back to false.
            IsDirty = new[] {
                VpnType.ChangedAsObservable(),
                UseProxy.ChangedAsObservable(),
                UseBlockLocal.ChangedAsObservable(),
                UseUserSetting.ChangedAsObservable(),
                ResetIsDirtySubject,
            }.Merge().ToReactiveProperty().AddTo(Disposable);

            ApplyCommand = new AsyncReactiveCommand().AddTo(Disposable);
            ApplyCommand.Subscribe(async () => {
                // IsOptionApplying stays true from before the disconnect until the home view has
                // been requested, and is cleared even when applying fails.
                vpn.IsOptionApplying = true;
                try {
                    await loading.LoadAsync(async () => {
                        // Cleared at the start so the values being applied no longer count as
                        // unsaved edits.
                        ResetDirty();

                        // The connection is dropped only when it is connecting or connected.
                        if (homeService.Status.Value.ConnectingOrConnected()) {
                            await homeService.DisconnectAsync();
                        }

                        // This is the only place where local edits reach the service; until Apply
                        // runs, the service keeps its old values.
                        service.VpnType.Value = VpnType.Value;
                        service.UseBlockLocal.Value = UseBlockLocal.Value;
                        service.UseProxy.Value = UseProxy.Value;
                        service.UseUserSetting.Value = UseUserSetting.Value;
                        // Because of ConfigureAwait(false), the steps after this line may run off
                        // the UI thread.
                        await setting.SaveOptionSetting(true).ConfigureAwait(false);
                        // Not awaited, so the loading indicator closes and navigation happens
                        // without waiting for the connection.
                        homeService.ConnectAsync();
                    }, ALTEVEL.Core.Properties.Resources.msg_config_applying);
                    await notify.NotifyAsync(ALTEVEL.Core.Properties.Resources.msg_config_applied);
                    RegionNavigationService.RequestNavigate("HomeView");
                } finally {
                    vpn.IsOptionApplying = false;
                }
            });

            // A null field in the policy means that setting is not enforced, so the user may
            // change it.
            Action<PolicyResponse> onReceive = response => {
                IsForcedVpn.Value = response.UseForceVpn;
                CanChangeBlockLoacl.Value = response.UseBlockLocal == null;
                CanChangeUseUserSetting.Value = response.UseAdvancedOption == null;
                if (response.UseHttpProxy == null) {
                    CanChangeUseProxy.Value = true;
                    service.CanChangeProxyHost.Value = true;
                    service.CanChangeProxyPort.Value = true;
                } else {
                    CanChangeUseProxy.Value = false;
                    // When the policy fixes UseHttpProxy, the host stays editable only if the
                    // policy supplies no host or turns the proxy off. For example, UseHttpProxy
                    // true with a host locks the field, while UseHttpProxy false leaves it
                    // editable.
                    service.CanChangeProxyHost.Value = response.HttpProxy?.Host == null || !response.UseHttpProxy.Value;
                    service.CanChangeProxyPort.Value = response.HttpProxy?.Port == null || !response.UseHttpProxy.Value;
                }
                // Policy-driven changes are not treated as user edits.
                ResetDirty();
            };
            // Applied once to the current policy so the editable flags are right from the start,
            // before any update arrives.
            onReceive.Invoke(policyController.Policy.PolicyResponse);
            // Every later policy update runs the same handler again.
            policyController.OnUpdate += onReceive;
        }

        private void ResetDirty() {
            ResetIsDirtySubject.OnNext(false);
        }
    }
}
