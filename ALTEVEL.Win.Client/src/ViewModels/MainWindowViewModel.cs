/*
 * Turns connection state, force-VPN policy and diagnosis state from MainService into command
 * enablement, window visibility, tray-icon changes and on-screen dialogs. The constructor builds
 * every command and subscription. RegionNavigationService is taken from the ContentRegion when
 * ContentRenderedCommand runs, and the navigation commands then request views through it. Notify,
 * loading and prompt streams reach the screen through ShowDialog, which replaces what is shown, or
 * StackDialog, which pushes onto dialogStack; both share DialogVM and IsOpenDialog. Closing goes
 * through CloseAsync, which disconnects first when connecting or connected, optionally after a
 * confirmation, then shuts down or minimizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using Microsoft.Toolkit.Uwp.Notifications;

using Prism.Regions;

using Reactive.Bindings;
using Reactive.Bindings.Extensions;

using ALTEVEL.Core;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Properties;
using ALTEVEL.Win.Client.Models.Domain;
using ALTEVEL.Win.Client.ViewHelper.PubSubEvents;

using Unity;

namespace ALTEVEL.Win.Client.ViewModels;

public class MainWindowViewModel : MainViewViewModel
{
    /// <summary>
    /// Backing value for the Status override, taken directly from service.Status.
    /// </summary>
    readonly Reactive.Bindings.ReadOnlyReactivePropertySlim<ConnectionStatus> status;
    /// <summary>
    /// Description of the selected RAS key, or null when no key is selected; it is formatted into
    /// the connected toast and the disconnect confirmation.
    /// </summary>
    readonly Reactive.Bindings.ReadOnlyReactivePropertySlim<string?> rasKeyDescription;
    public Reactive.Bindings.AsyncReactiveCommand CloseCommand { get; } = new();
    public Reactive.Bindings.ReactiveCommand<string> NavigateCommand { get; }
    public Reactive.Bindings.ReactiveCommand<string> PasswordAndRasKeySettingCommand { get; }
    public Prism.Commands.DelegateCommand BackCommand { get; }
    public Prism.Commands.DelegateCommand HistoryCommand { get; }
    public Reactive.Bindings.ReactiveCommand<string> DnsFilterSettingCommand { get; }
    public Reactive.Bindings.ReactiveCommand VpnSettingCommand { get; }
    public Reactive.Bindings.ReactiveCommand HelpCommand { get; }
    public Reactive.Bindings.ReactiveCommand HomeCommand { get; }
    public Reactive.Bindings.ReactivePropertySlim<bool> IsOpenDrawer { get; set; } = new(false);
    public Reactive.Bindings.ReactivePropertySlim<bool> IsOpenDialog { get; set; } = new(false);
    /// <summary>
    /// Starts with an empty message dialog so the binding has a value before any dialog is opened.
    /// </summary>
    public Reactive.Bindings.ReactivePropertySlim<IDialogViewModel> DialogVM { get; set; } = new(new MessageDialogViewModel());
    public Prism.Commands.DelegateCommand ContentRenderedCommand { get; }
    public Prism.Commands.DelegateCommand ShowCommand { get; }
    public Prism.Commands.DelegateCommand<System.ComponentModel.CancelEventArgs> ClosingCommand { get; }
    public Prism.Commands.DelegateCommand ActivatedCommand { get; }
    public override Reactive.Bindings.ReadOnlyReactivePropertySlim<ConnectionStatus> Status => status;
    public Reactive.Bindings.ReactivePropertySlim<bool> UseAppBarShadow { get; set; } = new(true);
    public Reactive.Bindings.ReactivePropertySlim<bool> CanBack { get; set; } = new(false);
    public Reactive.Bindings.ReactivePropertySlim<ViewHelper.BoolProperty> IsVisible { get; set; } = new(new(true));
    /// <summary>
    /// Assigned in the constructor from the service's current value and then kept in step with it.
    /// </summary>
    public Reactive.Bindings.ReactivePropertySlim<ViewHelper.BoolProperty> IsVisibleOnTaskbar { get; set; }

    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> IsAppliedDnsFiltering { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> IsManualDisconnecting { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> UseForceVpn { get; }
    public Reactive.Bindings.ReactivePropertySlim<bool> IsMonitoring { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> IsUnderAg { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> IsExcludedGlobalIpFromForcedVpn { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> ShouldMinimizeWindow { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<bool> HasAnyDnsFilteringData { get; }
    public Reactive.Bindings.ReadOnlyReactivePropertySlim<DohStatus> DnsFilteringStatus { get; }
    /// <summary>
    /// Stacked dialogs in the order they were opened; the last entry is the one shown. ShowDialog
    /// clears it, and StackDialog's close handler locks on it.
    /// </summary>
    readonly List<IDialogViewModel> dialogStack = new();
    readonly MainService service;
    public VpnConnection? _vpn;
    public NotifyIcon NotifyIcon { get; }
    /// <summary>
    /// Command-line requests from the service, observed on the UI dispatcher.
    /// </summary>
    Reactive.Bindings.ReadOnlyReactivePropertySlim<ALTEVEL.Core.Models.ProcRecievedEventArgs?> CLIProc { get; }
    bool isCheckingUnderAg;

    public MainWindowViewModel(
        MainService service,
        Prism.Regions.IRegionManager regionManager,
        NotifyService notify,
        PromptService prompt,
        LoadingService loading,
        LoginSession loginSession,
        Unity.IUnityContainer container,
        NotifyIconHelper notifyIconHelper,
        Prism.Events.IEventAggregator eventAggregator,
        ALTEVEL.Core.Models.Infrastructure.AocUserHttpClient client,
        ObservablePolicyStatus policyStatus) :
        base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
    {
        this.service = service;

        status = service.Status;
        IsAppliedDnsFiltering = service.IsAppliedDnsFiltering;
        IsManualDisconnecting = service.IsManualDisconnecting;
        DnsFilteringStatus = service.DnsFilteringStatus;
        UseForceVpn = service.UseForceVpn
            .ToReadOnlyReactivePropertySlim(false)
            .AddTo(Disposable);
        IsUnderAg = service.IsUnderAg
            .ToReadOnlyReactivePropertySlim(false)
            .AddTo(Disposable);
        IsExcludedGlobalIpFromForcedVpn = service.IsExcludedGlobalIpFromForcedVpn
            .ToReadOnlyReactivePropertySlim(false)
            .AddTo(Disposable);
        // True only while both force VPN and under-AG are true. For example, force VPN on but not
        // under AG gives false. The subscription below only minimizes on true, and a later false
        // does not restore the window.
        ShouldMinimizeWindow = new[] { UseForceVpn, IsUnderAg }
            .CombineLatestValuesAreAllTrue()
            .ToReadOnlyReactivePropertySlim(false)
            .AddTo(Disposable);
        ShouldMinimizeWindow
            .Subscribe(x =>
            {
                Log.Debug($"ShouldMinimizeWindow: {x}");
                if (x)
                {
                    Log.Debug("ForceVPN is enabled and PC is connected under the AG. UI will be minimized.");
                    MinimizeWindow();
                }
            });
        HasAnyDnsFilteringData = service.HasAnyDnsFilteringData
            .ToReadOnlyReactivePropertySlim(false)
            .AddTo(Disposable);
        IsMonitoring = service.IsMonitoring
            .AddTo(Disposable);
        rasKeyDescription = service.SelectedRasKey
            .Select(x => x?.KeyCore.RasDesc)
            .ToReadOnlyReactivePropertySlim()
            .AddTo(Disposable);
        // Exceeding the password trial limit ends the application at once.
        service.IsMaxPasswordTrialsExceeded.Subscribe(x =>
        {
            if (x)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }).AddTo(Disposable);

        // The command can run only while no diagnosis is running; its initial state is enabled.
        HomeCommand = new(service.IsDiagnosing.Inverse(), true);
        HomeCommand.Subscribe(() =>
        {
            RegionNavigationService.RequestNavigate("HomeView");
            IsOpenDrawer.Value = false;
        });

        // Enabled only when the connection is neither connecting nor connected and no diagnosis
        // runs. The command parameter is the view name to navigate to.
        NavigateCommand = new[]
        {
            Status.Select(x => !x.ConnectingOrConnected()),
            service.IsDiagnosing,
            }.CombineLatest(x => x[0] && !x[1])
            .ToReactiveCommand<string>(true)
            .AddTo(Disposable);
        NavigateCommand.Subscribe(x =>
        {
            RegionNavigationService.RequestNavigate(x);
            IsOpenDrawer.Value = false;
        });

        // Enabled when disconnected or when the force-VPN policy is on, and never during
        // diagnosis. Under force VPN it opens the policy view instead, even while connected.
        VpnSettingCommand = new[]
        {
            Status.Select(x => !x.ConnectingOrConnected()),
            policyStatus.UseForceVpn,
            }.CombineLatest(x => x[0] || x[1])
            .CombineLatest(service.IsDiagnosing, (x, y) => x && !y)
            .ToReactiveCommand(true)
            .AddTo(Disposable);
        VpnSettingCommand.Subscribe(() =>
        {
            if (policyStatus.UseForceVpn.Value)
            {
                RegionNavigationService.RequestNavigate("ClientPolicySettingView");
            }
            else
            {
                RegionNavigationService.RequestNavigate("VpnSettingView");
            }
            IsOpenDrawer.Value = false;
        });

        // Enabled only when the connection is not connecting or connected, the force-VPN policy is
        // off, and no diagnosis runs.
        PasswordAndRasKeySettingCommand = new[]
        {
            new[]
            {
                Status.Select(x => x.ConnectingOrConnected()),
                policyStatus.UseForceVpn,
            }.CombineLatestValuesAreAllFalse(),
            service.IsDiagnosing,
            }.CombineLatest(x => x[0] && !x[1])
            .ToReactiveCommand<string>(true)
            .AddTo(Disposable);
        PasswordAndRasKeySettingCommand.Subscribe(x =>
        {
            RegionNavigationService.RequestNavigate(x);
            IsOpenDrawer.Value = false;
        });

        BackCommand = new(() =>
        {
            RegionNavigationService.Journal.GoBack();
        });

        // The first term requires DoH status Off or BackendUnavailable and a connection that is
        // neither connecting nor connected. Combining it with HasAnyDnsFilteringData gives x || (x
        // && !y), which is true exactly when x is. Diagnosis then disables the command.
        DnsFilterSettingCommand = new[]
        {
        DnsFilteringStatus
                .Select(x => x == DohStatus.Off || x == DohStatus.BackendUnavailable)
                .CombineLatest(Status, (x, y) => x && !y.ConnectingOrConnected())
                .CombineLatest(HasAnyDnsFilteringData, (x, y) => x || (x && !y)),
            service.IsDiagnosing,
            }.CombineLatest(x => x[0] && !x[1])
            .ToReactiveCommand<string>(true)
            .AddTo(Disposable);
        DnsFilterSettingCommand.Subscribe(a =>
        {
            RegionNavigationService.RequestNavigate("DnsFilterSettingView");
            IsOpenDrawer.Value = false;
        });

        // Publishes an event for another subscriber to open history, instead of navigating in the
        // region.
        HistoryCommand = new(() =>
        {
            eventAggregator.GetEvent<OpenHistoryEvent>().Publish();
            IsOpenDrawer.Value = false;
        });

        // Same enablement rule as VpnSettingCommand: disconnected or force VPN, and not
        // diagnosing.
        HelpCommand = new[]
        {
            Status.Select(x => !x.ConnectingOrConnected()),
            policyStatus.UseForceVpn,
            }.CombineLatest(x => x[0] || x[1])
            .CombineLatest(service.IsDiagnosing, (x, y) => x && !y)
            .ToReactiveCommand(true)
            .AddTo(Disposable);
        HelpCommand.Subscribe(a =>
        {
            RegionNavigationService.RequestNavigate("HelpView");
            IsOpenDrawer.Value = false;
        });

        // Added to Disposable so the tray icon is disposed with the view model.
        NotifyIcon = notifyIconHelper.NotifyIcon.AddTo(Disposable);
        notifyIconHelper.Show += (a, e) =>
        {
            NormalizeWindow();
        };
        // Tray close uses CloseAsync defaults apart from shutdown, so a connected session asks for
        // confirmation before disconnecting and exiting.
        notifyIconHelper.Close += async (a, e) => await CloseAsync(shutdown: true);

        ShowCommand = new(NormalizeWindow);
        CloseCommand.Subscribe(async () =>
        {
            // The window is restored first so the confirmation dialog inside it can be seen.
            NormalizeWindow();
            await CloseAsync();
        });

        ContentRenderedCommand = new(async () =>
        {
            // Navigation is bound to ContentRegion only once content has rendered. HomeView is
            // requested after the Navigated subscription is in place, so the first navigation also
            // updates CanBack and the app bar shadow.
            RegionNavigationService = regionManager.Regions["ContentRegion"].NavigationService;

            Observable
                .FromEventPattern<Prism.Regions.RegionNavigationEventArgs>(
                    h => RegionNavigationService.Navigated += h,
                    h => RegionNavigationService.Navigated -= h)
                .Subscribe(x =>
                {
                    var uri = x.EventArgs.Uri.OriginalString;
                    // Back is offered only on ProxySettingView; the app bar shadow is hidden on
                    // RasKeySettingView and DiagView.
                    CanBack.Value = (uri == "ProxySettingView");
                    UseAppBarShadow.Value = !(uri == "RasKeySettingView" || uri == "DiagView");
                })
                .AddTo(Disposable);

            RegionNavigationService.RequestNavigate("HomeView");

            // Connects automatically only when no password is required, auto-start or a CLI
            // "connect" request is present, and the PC is neither under AG nor excluded by global
            // IP. The second argument to DoUserActionAsync tests for the NoPassword error code.
            if (!service.UsePassword.Value &&
                ((service.IsAutoStart.Value || service.CLIProc.Value?.Proc == "connect") &&
                !(IsUnderAg.Value || IsExcludedGlobalIpFromForcedVpn.Value)))
            {
                await DoUserActionAsync(async () =>
                {
                    await service.ConnectAsync();
                }, () => service.NocErrorCode.Value == NocErrorCode.NoPassword);
            }
        });

        ClosingCommand = new(async (e) =>
        {
            // Closing is always cancelled, so the window itself never closes. Under force VPN
            // without a global-IP exclusion it only minimizes. Otherwise CloseAsync asks for
            // confirmation when connected, disconnects, and minimizes rather than exiting.
            e.Cancel = true;
            if (policyStatus.UseForceVpn.Value && !IsExcludedGlobalIpFromForcedVpn.Value)
            {
                MinimizeWindow();
                return;
            }
            await CloseAsync(shutdown: false);
        });

        IsVisibleOnTaskbar = new(new(service.IsVisibleOnTaskbar.Value));
        service.IsVisibleOnTaskbar.Subscribe(x => IsVisibleOnTaskbar.Value = new(x)).AddTo(Disposable);

        Status.ObserveOnUIDispatcher()
            .Subscribe(x =>
            {
                notifyIconHelper.ChangeIcon(x);

                // Marks a reconnect that was not started by a manual disconnect while force VPN is
                // in use.
                var force = x == ConnectionStatus.Reconnecting && !IsManualDisconnecting.Value && UseForceVpn.Value;
                if (x == ConnectionStatus.Connected)
                {
                    // When connected, a toast appears only if auto-connect is on and this is not
                    // the first connection. For example, the first auto-connect shows no toast and
                    // clears IsFirstConnect, so the next Connected status does toast. The window
                    // is minimized either way.
                    var msg = string.Format(Resources.msg_connected_firsttime, rasKeyDescription.Value);
                    if (service.IsAutoConnect.Value && !service.IsFirstConnect.Value) notify.Toast(msg);
                    service.IsFirstConnect.Value = false;
                    MinimizeWindow();
                }
                else if (force && (IsUnderAg.Value || IsExcludedGlobalIpFromForcedVpn.Value))
                {
                    var msg = IsUnderAg.Value ? Resources.msg_under_ag : Resources.msg_forcevpn_excluded_globalip;
                    Log.Debug("ForceVPN is enabled. UI will be minimized.");
                    MinimizeWindow();
                    notify.Toast(msg);
                }
                else
                {
                    // Any other status restores the window, but only when auto-connect is off.
                    if (!service.IsAutoConnect.Value)
                    {
                        NormalizeWindow();
                    }
                }
            });

        ActivatedCommand = new(() =>
        {
            // Sends "activated" through LocalProcClient each time the window is activated.
            LocalProcClient.SendProc("activated");
        });

        CLIProc = service.CLIProc.ObserveOnUIDispatcher().ToReadOnlyReactivePropertySlim().AddTo(Disposable);
        CLIProc.Subscribe(async x =>
        {
            // A CLI disconnect skips confirmation and shuts down after disconnecting. A null
            // request matches neither branch and does nothing.
            if (x?.Proc == "disconnect")
            {
                await CloseAsync(false, true);
                return;
            }
            if (x?.Proc == "activate")
            {
                NormalizeWindow();
            }
        });

        // notifyにModelを投げて画面上部に表示するモードで通知を表示する。複数→スタックモードで蓄積
        notify.Model.Subscribe(x =>
        {
            // The message dialog's ShouldStack decides whether it is pushed onto the stack or
            // replaces what is shown.
            var d = new MessageDialogViewModel(x);
            Log.Debug("MessageDialog");
            if (d.ShouldStack)
            {
                StackDialog(d);
            }
            else
            {
                ShowDialog(d);
            }
        }).AddTo(Disposable);

        loading.Model.Subscribe(async x =>
        {
            // The dialog is shown before its action is awaited, so it stays visible while the
            // action runs.
            var d = new LoadingDialogViewModel(x);
            Log.Debug("LoadingDialog");
            if (d.ShouldStack)
            {
                StackDialog(d);
            }
            else
            {
                ShowDialog(d);
            }
            await d.DoActionAsync();
        }).AddTo(Disposable);

        prompt.Model.Subscribe(x =>
        {
            // The prompt type is resolved from the container and cast to IPromptDialogViewModel,
            // so a type that does not implement it throws here. Prompts are always stacked.
            var d = (IPromptDialogViewModel)container.Resolve(x.Type);
            d.Init(x);
            Log.Debug(x.Type.ToString());
            StackDialog(d);
        }).AddTo(Disposable);

        notify.ToastModel.Subscribe(x =>
        {
            // Toasts go to the Windows notification center, separate from the in-window dialogs.
            new ToastContentBuilder()
                .AddText(x.Message)
                .Show();
        }).AddTo(Disposable);
    }

    /// <summary>
    /// Each call stores a new BoolProperty instance rather than changing the existing one.
    /// </summary>
    void MinimizeWindow()
        => IsVisible.Value = new(false);

    void NormalizeWindow()
        => IsVisible.Value = new(true);

    /// <summary>
    /// Defaults ask for confirmation and exit the application; callers pass false to skip
    /// confirmation or to minimize instead.
    /// </summary>
    async Task CloseAsync(bool confirm = true, bool shutdown = true)
    {
        Task FinishClose()
        {
            if (shutdown)
            {
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                MinimizeWindow();
            }
            return Task.CompletedTask;
        }

        // When not connecting or connected there is nothing to disconnect, so it finishes without
        // confirmation.
        if (!Status.Value.ConnectingOrConnected())
        {
            await FinishClose();
            return;
        }

        if (confirm)
        {
            var msg = string.Format(Resources.msg_confirm_disconnect, rasKeyDescription.Value);
            // If the user declines, nothing changes: the connection stays up and the app keeps
            // running.
            if (!await notify.ConfirmAsync(msg)) return;
        }
        // Waits for the disconnect to finish before shutting down or minimizing.
        await service.DisconnectAsync();
        await FinishClose();
    }

    void ShowDialog(IDialogViewModel vm)
    {
        DialogVM.Value = vm;
        IsOpenDialog.Value = true;
        // A non-stacked dialog replaces everything, so any pending stacked dialogs are dropped. If
        // one of them later reports IsOpen false, IndexOf finds nothing and StackDialog leaves it.
        dialogStack.Clear();
        Log.Debug($"openDialog target class->{vm}, hash->{vm.GetHashCode()}", "ShowDialog");

        // Where always passes values through, so it only serves to hide the dialog on false.
        // TakeWhile then ends the subscription at the first false, so each dialog's close is
        // handled once.
        vm.IsOpen.Where(x =>
        {
            Log.Debug($"OnNext {x} target  class->{vm}, hash->{vm.GetHashCode()}", "ShowDialog");
            if (x) return true;
            IsOpenDialog.Value = false;
            return true;
        }).TakeWhile(x =>
        {
            return x;
        }).Subscribe(_ => { }, () =>
        {
            Log.Debug($"OnCompleted", "ShowDialog");
        });
    }

    void StackDialog(IDialogViewModel vm)
    {
        // Pushes the dialog and shows it on top of any dialog already stacked.
        dialogStack.Add(vm);
        DialogVM.Value = vm;
        IsOpenDialog.Value = true;
        Log.Debug($"openDialog target class->{vm}, hash->{vm.GetHashCode()}", "StackDialog");

        vm.IsOpen.Where(x =>
        {
            Log.Debug($"OnNext {x} target  class->{vm}, hash->{vm.GetHashCode()}", "StackDialog");
            if (x) return true;
            lock (dialogStack)
            {
                var index = dialogStack.IndexOf(vm);
                // A dialog that ShowDialog has already dropped is no longer in the list, and the
                // dialog shown in its place stays.
                if (index < 0)
                {
                    return true;
                }
                var discard = dialogStack[index];
                // Only closing the top dialog reveals the one beneath it. For example, with
                // [A,B,C], closing B leaves [A,C] and C stays shown. Closing C then shows A, and
                // closing A empties the list and hides the dialog area.
                var isTop = index == dialogStack.Count - 1;

                Log.Debug($"OnNext {x} Discard class->{discard}, hash->{discard.GetHashCode()}, total->{dialogStack.Count}, index->{index}, isTop->{isTop}", "StackDialog");
                dialogStack.Remove(discard);
                // 次のダイアログが存在するなら表示
                if (isTop && dialogStack.Count > 0)
                {
                    DialogVM.Value = dialogStack[^1];
                }
                // ダイアログが無くなったら閉じる
                else if (dialogStack.Count == 0)
                {
                    IsOpenDialog.Value = false;
                }
                return true;
            }
        }).TakeWhile(x =>
        {
            return x;
        }).Subscribe(_ => { }, () =>
        {
            Log.Debug($"OnCompleted", "StackDialog");
        });
    }
}
