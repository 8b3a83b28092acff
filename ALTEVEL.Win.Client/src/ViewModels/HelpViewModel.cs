/*
 * Drives the help screen's maintenance actions: saving logs, reinstalling the TAP, TUN and filter
 * drivers, preferring IPv4, refreshing the client policy, and opening a questionnaire page. The
 * driver and IPv4 commands are enabled only while the main status is neither connecting nor
 * connected. Each of them checks the service, asks for confirmation, then runs under the loading
 * overlay. A policy refresh sets IsUpdatingPolicy while it runs. The reconnect-with-login
 * subscription waits on that flag before reading the policy, so a forced-VPN login decision uses
 * the refreshed policy.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Windows.Forms;
using ALTEVEL.Core;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using DelegateCommand = Prism.Commands.DelegateCommand;

namespace ALTEVEL.Win.Client.ViewModels;

public class HelpViewModel : MainViewViewModel
{
    public string ApplicationVersion { get; } =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    public AsyncReactiveCommand InstallDriverCommand { get; }

    public AsyncReactiveCommand InstallTunDriverCommand { get; }

    public AsyncReactiveCommand InstallFilterDriverCommand { get; }

    public AsyncReactiveCommand UpdatePolicyCommand { get; }
    public AsyncReactiveCommand PrioritizeIPv4Command { get; }
    
    public ReactivePropertySlim<bool> ContainsSystemLogs { get; }

    public ReactivePropertySlim<bool> ContainsSystemInfo { get; }

    public ReadOnlyReactivePropertySlim<bool> IsLogin { get; }

    public ReadOnlyReactivePropertySlim<NocErrorCode> NocErrorCode { get; }

    public ReactivePropertySlim<bool> ShouldReconnectWithLogin { get; }

    public ReactivePropertySlim<bool> IsUpdatingPolicy { get; } = new();

    public DelegateCommand SaveLogsCommand { get; }

    public DelegateCommand OpenQuestionnaireCommand { get; }

    public HelpViewModel(HelpService service, IRegionManager regionManager, NotifyService notify,
        PromptService prompt,
        LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator, AocUserHttpClient client,
        ClientPolicyController clientPolicyController, RasKeySetting raskeySetting, MainService mainService)
        : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
    {
        ContainsSystemLogs = service.ContainsSystemLogs;
        ContainsSystemInfo = service.ContainsSystemInfo;
        IsLogin = loginSession.IsLogin;
        ShouldReconnectWithLogin = service.ShouldReconnectWithLogin;
        // Runs on the UI dispatcher because the handler shows notifications and starts the login
        // flow. Every path ends by resetting the flag to false, so one true push produces at most
        // one login attempt. The false push that follows takes neither branch.
        ShouldReconnectWithLogin.ObserveOnUIDispatcher().Subscribe(async x =>
        {
            Log.Info("Check whether connection should be started with login.");

            // Awaiting the property resumes on its next value, which is the false set when the
            // running policy update finishes.
            if (IsUpdatingPolicy.Value)
            {
                await IsUpdatingPolicy;
            }

            if (x)
            {
                var policyResponse = clientPolicyController.Policy.PolicyResponse;
                // Login is only forced when the current policy demands forced VPN; otherwise a
                // true request is simply cleared.
                if (policyResponse.UseForceVpn)
                {
                    Log.Info("Login is enforced.");
                    await notify.NotifyAsync(Resources.msg_login_required);

                    await LoginAsync();
                    // LoginAsync can end without a session, so the policy is refreshed with the
                    // selected RAS key only after a successful login.
                    if (IsLogin.Value)
                    {
                        await clientPolicyController.UpdateAsync(raskeySetting.SelectedRasKey.Value);
                    }
                }
            }

            ShouldReconnectWithLogin.Value = false;
        });
        SaveLogsCommand = new DelegateCommand(async () =>
        {
            var fbd = new FolderBrowserDialog()
            {
                Description = Resources.msg_savelogs_filebrowser,
                RootFolder = Environment.SpecialFolder.Desktop,
                ShowNewFolderButton = true
            };
            // Only Cancel aborts; any other dialog result saves into the selected folder.
            if (fbd.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            await loading.LoadAsync(() => service.SaveLogsAsync(fbd.SelectedPath));
        });
        // CanExecute tracks the main status, so drivers cannot be reinstalled while a connection
        // is being made or is active.
        InstallDriverCommand = mainService.Status
            .ObserveOnUIDispatcher()
            .Select(x => !x.ConnectingOrConnected())
            .ToAsyncReactiveCommand()
            .AddTo(Disposable);
        InstallDriverCommand.Subscribe(async () =>
        {
            // The order is service check, then user confirmation, then the install. A stopped
            // service therefore never reaches the confirmation prompt.
            if (!await CanInstall()) return;
            if (!await notify.ConfirmAsync(Resources.msg_confirm_tapreinstall)) return;

            await loading.LoadAsync(() => service.InstallDriverAsync(DevType.TAP), Resources.status_tap_installing);
        });

        InstallTunDriverCommand = mainService.Status
            .ObserveOnUIDispatcher()
            .Select(x => !x.ConnectingOrConnected())
            .ToAsyncReactiveCommand()
            .AddTo(Disposable);
        InstallTunDriverCommand.Subscribe(async () =>
        {
            if (!await CanInstall()) return;
            if (!await notify.ConfirmAsync(Resources.confirm_tun_reinstall)) return;

            await loading.LoadAsync(() => service.InstallDriverAsync(DevType.TUN), Resources.status_tun_installing);
        });

        InstallFilterDriverCommand = mainService.Status
            .ObserveOnUIDispatcher()
            .Select(x => !x.ConnectingOrConnected())
            .ToAsyncReactiveCommand()
            .AddTo(Disposable);
        InstallFilterDriverCommand.Subscribe(async () =>
        {
            if (!await CanInstall()) return;
            if (!await notify.ConfirmAsync(Resources.msg_check_lbo_install)) return;

            await loading.LoadAsync(service.InstallFilterDriverAsync, Resources.status_lbodriver_installing);
        });

        // Enabled only while a RAS key is selected, so SelectedRasKey.Value is non-null when the
        // handler starts.
        UpdatePolicyCommand = raskeySetting.SelectedRasKey
            .Select(x => x is not null)
            .ToAsyncReactiveCommand()
            .AddTo(Disposable);
        UpdatePolicyCommand.Subscribe(async () =>
        {
            IsUpdatingPolicy.Value = true;

            // The dispatcher is captured before ConfigureAwait(false) lets the rest of the handler
            // continue off this thread. It is used later to bring UI work back.
            var context = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var policyResponse = clientPolicyController.Policy.PolicyResponse;
            // Remembers the previous setting so the "forced VPN enabled" message appears only when
            // the setting turns from off to on.
            var prevUseForceVpn = policyResponse.UseForceVpn;

            var hasError = false;
            // ContinueWith absorbs a failed update and records it in hasError. LoadAsync therefore
            // completes normally, and the error is reported afterwards.
            await loading.LoadAsync(
                () => clientPolicyController.UpdateAsync(raskeySetting.SelectedRasKey.Value)
                    .AsTask()
                    .ContinueWith(t =>
                    {
                        if (t.Exception is not null) hasError = true;
                    }), Resources.status_updating_policy).ConfigureAwait(false);
            if (hasError)
            {
                await notify.NotifyErrorAsync(Resources.err_aocaccess_failed);
            }
            else
            {
                policyResponse = clientPolicyController.Policy.PolicyResponse;
                if (policyResponse.UseForceVpn)
                {
                    // InvokeAsync returns an operation whose result is the inner Task. The first
                    // await yields that Task, and the second waits for the notification and
                    // navigation to finish.
                    await await context.InvokeAsync(async () =>
                    {
                        if (!prevUseForceVpn)
                        {
                            await notify.NotifyAsync(Resources.msg_forcevpn_enabled, "", true)
                                .ConfigureAwait(true);
                        }

                        // Navigation back to HomeView happens whenever forced VPN is on after a
                        // successful update, even if it was already on before.
                        RegionNavigationService.RequestNavigate("HomeView",
                            new NavigationParameters
                            {
                                { "Transition", TransitionType.ROLLBACK }
                            });
                    });
                }
            }

            // Clearing the flag releases any reconnect handler waiting at the await on
            // IsUpdatingPolicy.
            IsUpdatingPolicy.Value = false;
        }).AddTo(Disposable);

        PrioritizeIPv4Command = mainService.Status
            .ObserveOnUIDispatcher()
            .Select(x => !x.ConnectingOrConnected())
            .ToAsyncReactiveCommand()
            .AddTo(Disposable);
        PrioritizeIPv4Command.Subscribe(async () =>
        {
            if (!await CanInstall()) return;
            // Uses the same service-check-then-confirm sequence as the driver commands before
            // applying the IPv4 preference.
            if (!await notify.ConfirmAsync("IPv4通信を優先する設定を行いますか？" + Environment.NewLine +
                                           "(IPv6が有効な環境でVPN接続に失敗した場合のみ実行することを推奨します)")) return;

            await loading.LoadAsync(service.PrioritizeIPv4Async, "IPv4優先設定適用中");
        });

        OpenQuestionnaireCommand = new DelegateCommand(async () =>
        {
            // Opening the URL through "cmd /c start" hands it to the system's default handler, and
            // CreateNoWindow hides the console.
            using var process = Process.Start(new ProcessStartInfo("cmd", $"/c start {Resources.label_questionnaire_url}")
            {
                CreateNoWindow = true
            });
            // Process.Start may return null, in which case nothing is awaited or reported. A
            // nonzero exit code from cmd is shown as an open failure.
            if (process is not null)
            {
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    await notify.NotifyErrorAsync(Resources.err_open_questionnaire_failed);
                }
            }
        });
    }

    /// <summary>
    /// Gate shared by the install and IPv4 commands. It returns false after telling the user the
    /// service is not running, and returns true otherwise.
    /// </summary>
    private async Task<bool> CanInstall()
    {
        if (!Utils.IsServiceAvailable())
        {
            await notify.NotifyAsync(Resources.msg_service_not_running);
            return false;
        }

        return true;
    }
}
