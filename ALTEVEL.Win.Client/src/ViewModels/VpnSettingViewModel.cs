/*
 * Backs the VPN settings screen by exposing the settings held by VpnSettingService, together with
 * login state, as reactive properties and commands. Each settings command writes its value into
 * the service and then persists it with UserSetting.SaveOptionSetting. The auto-start options are
 * usable only when no password is used, RAS keys exist and VPN is not forced. The proxy toggle is
 * usable only when a proxy host is set and policy allows the change. The ClientPolicyController
 * policy is applied once at construction and again on every OnUpdate, and it drives IsForcedVpn
 * and the CanChange flags that lock individual options.
 */
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Extensions;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Entity.Response;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Core.Service.Client;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ALTEVEL.Win.Client.ViewModels
{
    /// <summary>
    /// VPN設定画面のViewModelです。
    /// </summary>
    public class VpnSettingViewModel : MainViewViewModel
    {
        /// <summary>
        /// True while service.RasKeys holds at least one item. It starts from the current contents
        /// and is recomputed after every collection change.
        /// </summary>
        private readonly ReadOnlyReactivePropertySlim<bool> hasRaskey;

        public IReadOnlyReactiveProperty<bool> UsePassword { get; }

        public IReadOnlyReactiveProperty<VpnType> VpnType { get; }

        public ReactiveProperty<bool> IsAutoStart { get; }

        public ReactiveProperty<bool> IsAutoConnectWhenSignIn { get; private set; }

        public ReactiveProperty<bool> HasValidProxyHost { get; }

        public IReadOnlyReactiveProperty<bool> IsAutoConnect { get; }

        public IReadOnlyReactiveProperty<bool> UseProxy { get; }

        public IReadOnlyReactiveProperty<bool> UseBlockLocal { get; }

        public IReadOnlyReactiveProperty<bool> UseUserSetting { get; }

        public ReadOnlyReactivePropertySlim<bool> UserSettingExists { get; }

        public ReactivePropertySlim<bool> IsVisibleOnTaskbar { get; }

        /// <summary>
        /// 子画面に遷移するコマンドです。
        /// </summary>
        public ReactiveCommand<string> NavigateCommand { get; } = new();

        public AsyncReactiveCommand<bool?> IsAutoConnectWhenSignInCommand { get; }

        public DelegateCommand NavigatePasswordCommand { get; }

        public DelegateCommand NavigateProxyCommand { get; }

        public AsyncReactiveCommand<bool?> VpnTypeWireGuardCommand { get; }

        public AsyncReactiveCommand<bool?> VpnTypeIkev2Command { get; }

        public AsyncReactiveCommand<bool?> VpnTypeOvpnCommand { get; }

        public AsyncReactiveCommand<bool?> VpnTypeOvpnTunCommand { get; }

        public AsyncReactiveCommand<bool?> VpnTypeAutoCommand { get; }

#pragma warning disable CS8602 // null チェック後に発生するため problem なし

        public ReadOnlyReactivePropertySlim<bool> IsLogin { get; }

        public ReadOnlyReactivePropertySlim<string> UserName { get; }

        public ReadOnlyReactivePropertySlim<string> Email { get; }

#pragma warning restore CS8602 // null チェック後に発生するため problem なし

        public DelegateCommand LoginAzureAdCommand { get; }

        public DelegateCommand LogoutCommand { get; }

        public DelegateCommand LoginCustomCommand { get; }

        public ReactivePropertySlim<bool> ResetLoginUrl { get; } = new ReactivePropertySlim<bool>(false);

        public ReactivePropertySlim<bool> IsForcedVpn { get; } = new ReactivePropertySlim<bool>(false);

        public ReadOnlyReactivePropertySlim<string> LoginWarnMessage { get; }

        public ReadOnlyReactivePropertySlim<bool> IsLoginEnabled { get; }

        public IObservable<bool> IsAutoOptionsAvailable { get; }

        public IObservable<bool> IsProxySettingAvailable { get; }

        public ReactivePropertySlim<bool> CanChangeBlockLoacl { get; } = new ReactivePropertySlim<bool>(true);

        public ReactivePropertySlim<bool> CanChangeUseUserSetting { get; } = new ReactivePropertySlim<bool>(true);

        public ReactivePropertySlim<bool> CanChangeUseProxy { get; } = new ReactivePropertySlim<bool>(true);

        public AsyncReactiveCommand<bool> UseBlockLocalCommand { get; }

        public AsyncReactiveCommand<bool> UseUserSettingCommand { get; }

        public AsyncReactiveCommand<bool> AutoConnectCommand { get; }

        public AsyncReactiveCommand<bool> AutoStartCommand { get; }

        public AsyncReactiveCommand<bool> UseProxyCommand { get; }

        public VpnSettingViewModel(
            VpnSettingService service,
            IRegionManager regionManager,
            NotifyService notify,
            PromptService prompt,
            LoadingService loading,
            LoginSession loginSession,
            IEventAggregator eventAggregator,
            AocUserHttpClient client,
            ObservablePolicyStatus policyStatus,
            ClientPolicyController policyController,
            UserSetting setting) : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
        {
            UsePassword = service.UsePassword;
            VpnType = service.VpnType;
            UseProxy = service.UseProxy.AddTo(Disposable);
            UseBlockLocal = service.UseBlockLocal.AddTo(Disposable);
            UseUserSetting = service.UseUserSetting;
            UserSettingExists = service.UserSettingExists;
            IsVisibleOnTaskbar = service.IsVisibleOnTaskBar.AddTo(Disposable);
            // The taskbar choice has no command of its own: it is saved whenever the view changes it.
            IsVisibleOnTaskbar.Skip(1).SubscribeAsync(async _ => await setting.SaveOptionSetting().ConfigureAwait(false)).AddTo(Disposable);
            // The event arguments are ignored and Any() is queried again on each change, so every
            // kind of change (add, remove, reset) yields the correct value. The event subscription
            // ends when Disposable is disposed.
            hasRaskey = Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                handler => service.RasKeys.CollectionChanged += handler,
                handler => service.RasKeys.CollectionChanged -= handler)
                .Select(_ => service.RasKeys.Any())
                .ToReadOnlyReactivePropertySlim(service.RasKeys.Any())
                .AddTo(Disposable);
            // True when the proxy host is neither null nor empty; for example, a Host of "" gives
            // false. The initial value reads ProxySettings.Value.Host, so ProxySettings.Value must
            // be non-null at construction.
            HasValidProxyHost = service.ProxySettings
                .Select(x => !string.IsNullOrEmpty(x.Host))
                .ToReactiveProperty(!string.IsNullOrEmpty(service.ProxySettings.Value.Host))
                .AddTo(Disposable);
            // Two-way bound to service.IsAutoStart.Value. The validator ignores the new value and
            // reports an error whenever UsePassword is true. Changing UsePassword alone does not
            // rerun it, which is why ForceValidate is called below.
            IsAutoStart = service.IsAutoStart.ToReactivePropertyAsSynchronized(r => r.Value)
                .SetValidateNotifyError(x => UsePassword.Value ? Resources.msg_autostart_disabled : null)
                .AddTo(Disposable);
            // Bound and validated the same way as IsAutoStart, but against the service's sign-in
            // auto-connect flag.
            IsAutoConnectWhenSignIn = service.IsAutoConnectWhenSignIn.ToReactivePropertyAsSynchronized(r => r.Value)
                .SetValidateNotifyError(x => UsePassword.Value ? Resources.msg_autostart_disabled : null)
                .AddTo(Disposable);
            IsAutoConnect = service.IsAutoConnect;
            // Emits true only when all three inputs are false. For example, no password, at least
            // one RAS key and no forced VPN give false, false, false, so the result is true.
            // Results are delivered on the UI dispatcher because the command CanExecute states
            // below depend on them.
            IsAutoOptionsAvailable = new IObservable<bool>[]
            {
                UsePassword,
                hasRaskey.Select(x => !x),
                IsForcedVpn
            }.CombineLatestValuesAreAllFalse().ObserveOnUIDispatcher();
            // Emits true only when a proxy host is present and policy has not locked the proxy
            // toggle.
            IsProxySettingAvailable = new IObservable<bool>[] { HasValidProxyHost, CanChangeUseProxy }.CombineLatestValuesAreAllTrue().ObserveOnUIDispatcher();

            // Runs on each availability emission. When options become unavailable for a reason
            // other than forced VPN, auto-start on sign-in is switched off in both the service and
            // IsAutoStart; under forced VPN the current values are left unchanged.
            IsAutoOptionsAvailable.SubscribeAsync(
                async x =>
                {
                    try
                    {
                        if (!x && !IsForcedVpn.Value)
                        {
                            service.SetAutoStartWhenSignIn(false);
                            IsAutoStart.Value = false;
                        }
                    }
                    catch (Exception)
                    {
                        IsAutoConnectWhenSignIn.Value = false;
                        notify.Notify(Resources.err_unexpected_error);
                    }
                    finally
                    {
                        IsAutoStart.ForceValidate();
                        IsAutoConnectWhenSignIn.ForceValidate();
                    }
                }).AddTo(Disposable);

            // Executable only while the auto options are available. A null parameter makes x.Value
            // throw inside the try block, and that case is handled like any other failure.
            IsAutoConnectWhenSignInCommand = IsAutoOptionsAvailable.ToAsyncReactiveCommand<bool?>().AddTo(Disposable);
            IsAutoConnectWhenSignInCommand.Subscribe(async x =>
            {
                try
                {
                    service.SetAutoStartWhenSignIn(x.Value);
                }
                catch (Exception)
                {
                    IsAutoConnectWhenSignIn.Value = false;
                    notify.Notify(Resources.err_unexpected_error);
                }

                // The settings are saved even after a failure, because the catch block does not
                // return.
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            // The five VPN type commands ignore their parameter; each writes one fixed enum value
            // and saves. The enum is fully qualified because, inside this class, the name VpnType
            // binds to the property, which is not of the enum type.
            VpnTypeWireGuardCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeWireGuardCommand.Subscribe(async _ =>
            {
                service.VpnType.Value = ALTEVEL.Core.Enums.VpnType.WireGuard;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            VpnTypeIkev2Command = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeIkev2Command.Subscribe(async _ =>
            {
                service.VpnType.Value = ALTEVEL.Core.Enums.VpnType.IKEv2;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            VpnTypeOvpnCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeOvpnCommand.Subscribe(async _ =>
            {
                service.VpnType.Value = ALTEVEL.Core.Enums.VpnType.OpenVpn;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            VpnTypeOvpnTunCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeOvpnTunCommand.Subscribe(async _ =>
            {
                service.VpnType.Value = ALTEVEL.Core.Enums.VpnType.OpenVpnTun;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            VpnTypeAutoCommand = new AsyncReactiveCommand<bool?>().AddTo(Disposable);
            VpnTypeAutoCommand.Subscribe(async _ =>
            {
                service.VpnType.Value = ALTEVEL.Core.Enums.VpnType.Auto;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            // x is the navigation target given by the view. Every navigation from this screen
            // passes a right-fade transition as the "Transition" parameter.
            NavigateCommand.Subscribe(x =>
            {
                var parameters = new NavigationParameters
                {
                    { "Transition", TransitionType.RightFade }
                };
                RegionNavigationService.RequestNavigate(x, parameters);
            });

            // Not gated by any observable here; policy locking of this option is exposed
            // separately through CanChangeBlockLoacl.
            UseBlockLocalCommand = new AsyncReactiveCommand<bool>().AddTo(Disposable);
            UseBlockLocalCommand.Subscribe(async x =>
            {
                service.UseBlockLocal.Value = x;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            // Likewise ungated here; CanChangeUseUserSetting carries the policy lock.
            UseUserSettingCommand = new AsyncReactiveCommand<bool>().AddTo(Disposable);
            UseUserSettingCommand.Subscribe(async x =>
            {
                service.UseUserSetting.Value = x;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            // Executable only while VPN is not forced. SynchronizationContext.Current is captured
            // at construction, so the constructor must run on a thread that has one, such as the
            // UI thread.
            AutoConnectCommand = IsForcedVpn.ObserveOn(SynchronizationContext.Current).Inverse().ToAsyncReactiveCommand<bool>().AddTo(Disposable);
            AutoConnectCommand.Subscribe(async x =>
            {
                service.IsAutoConnect.Value = x;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            // Gated by the same availability stream as the sign-in auto-connect command.
            AutoStartCommand = IsAutoOptionsAvailable.ToAsyncReactiveCommand<bool>().AddTo(Disposable);
            AutoStartCommand.Subscribe(async x =>
            {
                service.IsAutoStart.Value = x;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            // Can only be executed while a proxy host exists and policy does not fix the proxy
            // toggle.
            UseProxyCommand = IsProxySettingAvailable.ToAsyncReactiveCommand<bool>().AddTo(Disposable);
            UseProxyCommand.Subscribe(async x =>
            {
                service.UseProxy.Value = x;
                await setting.SaveOptionSetting().ConfigureAwait(false);
            }).AddTo(Disposable);

            IsLogin = loginSession.IsLogin;

            LoginWarnMessage = service.LoginWarnMessage.ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            // Starts as false and becomes true once the service reports a null or empty warning,
            // so login stays disabled while any warning text is present.
            IsLoginEnabled = service.LoginWarnMessage.Select(x => string.IsNullOrEmpty(x)).ToReadOnlyReactivePropertySlim(false).AddTo(Disposable);

            UserName = loginSession.UserName.ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            Email = loginSession.Email.ToReadOnlyReactivePropertySlim().AddTo(Disposable);

            // Success is judged by IsLogin after the loading wrapper completes, not by a return
            // value. A failure notifies the user, and a success calls RedirectIfDestExists.
            LoginAzureAdCommand = new DelegateCommand(async () =>
            {
                await loading.LoadAsync(async () =>
                {
                    await loginSession.LoginAsync(LoginType.AzureAd);
                });
                if (IsLogin.Value == false)
                {
                    await notify.NotifyAsync(Resources.msg_login_failed);
                }
                else
                {
                    RedirectIfDestExists();
                }
            });
            LoginCustomCommand = new DelegateCommand(async () =>
            {
                // The URL dialog is shown only when no custom login URL is stored (for example, an
                // empty string) or a reset was requested. Cancelling it returns before any login
                // or loading starts.
                if (string.IsNullOrEmpty(loginSession.CustomLoginUrl) || ResetLoginUrl.Value == true)
                {
                    if (await prompt.PromptAsync<CustomLoginDialogViewModel>() == false)
                    {
                        return;
                    }
                }
                await loading.LoadAsync(async () =>
                {
                    await loginSession.LoginAsync(LoginType.Custom);
                });
                if (IsLogin.Value == false)
                {
                    await notify.NotifyAsync(Resources.msg_login_failed);
                }
                else
                {
                    RedirectIfDestExists();
                }
            });

            // Logout runs under the loading indicator and its outcome is not checked here.
            LogoutCommand = new DelegateCommand(async () =>
            {
                await loading.LoadAsync(async () =>
                {
                    await loginSession.LogoutAsync();
                });
            });

            // A null policy field means the policy does not set that option, so the user may
            // change it. UseForceVpn flows through IsForcedVpn into the auto options and
            // AutoConnectCommand.
            void update(PolicyResponse response)
            {
                IsForcedVpn.Value = response.UseForceVpn;
                CanChangeBlockLoacl.Value = response.UseBlockLocal is null;
                CanChangeUseUserSetting.Value = response.UseAdvancedOption is null;
                if (response.UseHttpProxy is null)
                {
                    CanChangeUseProxy.Value = true;
                    service.CanChangeProxyHost.Value = true;
                    service.CanChangeProxyPort.Value = true;
                    return;
                }
                // Any policy proxy value locks the toggle. Host and port are locked only when the
                // policy enables the proxy and supplies that field. For example, UseHttpProxy=true
                // with a Host but a null Port locks the host and leaves the port editable, while
                // UseHttpProxy=false leaves both editable.
                CanChangeUseProxy.Value = false;
                service.CanChangeProxyHost.Value = !(response.HttpProxy?.Host is not null && response.UseHttpProxy.Value);
                service.CanChangeProxyPort.Value = !(response.HttpProxy?.Port is not null && response.UseHttpProxy.Value);
            };
            // The current policy is applied before the handler is registered, so the flags are
            // correct before the first update arrives.
            update(policyController.Policy.PolicyResponse);
            policyController.OnUpdate += update;
        }
    }
}
