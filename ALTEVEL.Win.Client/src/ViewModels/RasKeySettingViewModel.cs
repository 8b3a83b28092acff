/*
 * Backs the RAS key settings screen: it lists the keys the service holds, adds a key from a chosen
 * file, removes a key after confirmation, and installs keys from AOC once the user is signed in.
 * The service's ApplicationStatus stream drives the derived flags and status text, and each
 * command reads ApplicationStatus.Value after its awaited service call to decide whether to show
 * the finished notice and navigate to HomeView. Silent reloads run on navigation and on an
 * "activated" local process message. Subscriptions are added to Disposable, so they end when the
 * view model is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Win.Client.Views;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Toolkit.Uwp.Notifications;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
namespace ALTEVEL.Win.Client.ViewModels
{
    public class RasKeySettingViewModel : MainViewViewModel
    {
        RasKeySettingService service;
        public ReadOnlyReactiveCollection<RasKeyItemViewModel> RasKeys { get; }
        public System.ComponentModel.ICollectionView RasKeyListView { get; }
        public DelegateCommand AddCommand { get; }
        /// <summary>
        /// Created at declaration so the constructor can subscribe to it; a null sequence reaches
        /// the handler and is passed on as 0.
        /// </summary>
        public AsyncReactiveCommand<RasSequence?> RemoveCommand { get; } = new AsyncReactiveCommand<RasSequence?>();
        public DelegateCommand LoginCommand { get; }
        public DelegateCommand<string> AddFromAocCommand { get; }
        public DelegateCommand<string> ReloadCommand { get; }
        public ReadOnlyReactivePropertySlim<bool> IsLogin { get; }
        public ReadOnlyReactivePropertySlim<bool> CanApply { get; }
        public ReadOnlyReactivePropertySlim<bool> CanInstall { get; }
        public ReadOnlyReactivePropertySlim<String> DisplayStatus { get; }
        public ReadOnlyReactivePropertySlim<RaskeyApplicationStatus> ApplicationStatus { get; }
        public ReadOnlyReactivePropertySlim<String> StatusMessage { get; }
        public ReadOnlyReactivePropertySlim<bool> ShouldMinimizeWindow { get; }
        public RasKeySettingViewModel(RasKeySettingService service, IRegionManager regionManager, NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator, AocUserHttpClient client, MainService mainService)
            : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
        {
            this.service = service;
            // Each service item is wrapped in its own RasKeyItemViewModel, and the collection
            // follows additions and removals on the service list.
            RasKeys = service.RasKeyViewInfoList
                             .ToReadOnlyReactiveCollection(x => new RasKeyItemViewModel(x))
                             .AddTo(Disposable);
            // Sorted by Description, then by RasSeq, so two keys with the same Description appear
            // in ascending sequence order. The strings must match property names on
            // RasKeyItemViewModel, because WPF resolves sort properties by name at run time.
            RasKeyListView = CollectionViewSource.GetDefaultView(RasKeys);
            RasKeyListView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Description", System.ComponentModel.ListSortDirection.Ascending));
            RasKeyListView.SortDescriptions.Add(new System.ComponentModel.SortDescription("RasSeq", System.ComponentModel.ListSortDirection.Ascending));
            IsLogin = loginSession.IsLogin;
            // Starts at None, so CanApply, CanInstall and DisplayStatus have a value before the
            // service emits anything.
            ApplicationStatus = service.ApplicationStatus.ToReadOnlyReactivePropertySlim(RaskeyApplicationStatus.None).AddTo(Disposable);
            StatusMessage = service.StatusMessage.ToReadOnlyReactivePropertySlim().AddTo(Disposable);

            CanApply = ApplicationStatus.Select(x => x.CanApply()).ToReadOnlyReactivePropertySlim(false).AddTo(Disposable);
            CanInstall = ApplicationStatus.Select(x => x.HasFlag(RaskeyApplicationStatus.NotInstalled)).ToReadOnlyReactivePropertySlim(false).AddTo(Disposable);
            // For a system error, only the part returned by GetSystemError is shown; any other
            // status shows the display text of the whole value.
            DisplayStatus = ApplicationStatus.Select(x => EnumHelper.GetDisplayValue(x.IsSystemError() ? x.GetSystemError() : x)).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            // True only while the latest values of both UseForceVpn and IsUnderAg are true, and
            // false until each has produced a value.
            ShouldMinimizeWindow = new[] { mainService.UseForceVpn, mainService.IsUnderAg }
                .CombineLatestValuesAreAllTrue()
                .ToReadOnlyReactivePropertySlim(false)
                .AddTo(Disposable);

            AddCommand = new DelegateCommand(async () =>
            {
                var fileDialog = new Microsoft.Win32.OpenFileDialog()
                {
                    Filter = Resources.label_raskey_file_filter,
                    Title = Resources.msg_addraskey_filebrowser
                };

                // The && short-circuits, so LoadRasKeyFile runs only after the dialog returns
                // true; a false result from it ends the command with no prompt.
                if (fileDialog.ShowDialog() == true && service.LoadRasKeyFile(new System.IO.FileInfo(fileDialog.FileName)))
                {
                    // Only a confirmed secret leads to the notice and navigation.
                    if (await prompt.PromptAsync<RasKeySecretDialogViewModel>())
                    {
                        await notify.NotifyAsync(Resources.msg_addraskey_finished);
                        RegionNavigationService.RequestNavigate(nameof(HomeView), new NavigationParameters() { { "Transition", TransitionType.slideLeft } });
                    }
                }
            });

            RemoveCommand.Subscribe(async rasSeq =>
            {
                // With a null sequence, ?. yields null and string.Format puts an empty string in
                // its place.
                var msg = string.Format(Resources.msg_confirm_delete_raskey, rasSeq?.ToString());
                if(!(await notify.ConfirmAsync(msg)))
                {
                    return;
                }
                // Runs only after the user confirms; a declined dialog returns above without
                // touching the service.
                await service.RemoveRasKey(rasSeq ?? 0);
            }).AddTo(Disposable);

            // The key reload behind the loading overlay: ReloadCommand's "loading" mode, and sign-in.
            Task ReloadWithLoadingAsync() => loading.LoadAsync(() => DoUserActionAsync(() => service.InstallRasykeFromAocAsync(true)), displayTime: false);

            LoginCommand = new DelegateCommand(async () =>
            {
                await LoginAsync(async () => {
                    // Awaited, so the status check below sees the status the reload left.
                    await ReloadWithLoadingAsync();
                    // An exact equality test, although ApplicationStatus is also tested with
                    // HasFlag; a value that combines Applied with other flags does not trigger the
                    // apply step.
                    if (ApplicationStatus.Value == RaskeyApplicationStatus.Applied)
                    {
                        // The command is created further down. This is safe because the
                        // callback only runs after sign-in, once the constructor has finished.
                        AddFromAocCommand.Execute("apply");
                    }
                });
            });

            AddFromAocCommand = new DelegateCommand<String>(async mode =>
            {
                // Only "apply" can ask before reinstalling, and only when a key installed from AOC
                // already exists; any other mode goes straight to the install.
                if (mode == "apply")
                {
                    var resetAccount = service.IsInstalledRaskeyFromAocExists();
                    if (resetAccount)
                    {
                        var confirmed = await notify.ConfirmAsync(Resources.msg_check_reinstall_raskey);
                        if (!confirmed)
                        {
                            return;
                        }
                    }
                }

                await loading.LoadAsync(async () => {
                    await DoUserActionAsync(async () => {
                        // Passes false, where both reload paths pass true.
                        await service.InstallRasykeFromAocAsync(false);
                    });
                }, displayTime: false);

                // Read after the loading call has finished, so it reflects the status the install
                // left; only an exact Complete gives the notice and navigation.
                if (ApplicationStatus.Value == RaskeyApplicationStatus.Complete)
                {
                    if (!ShouldMinimizeWindow.Value)
                    {
                        // Sent only when the window is not meant to stay minimized, that is unless
                        // both force-VPN and IsUnderAg are true.
                        LocalProcClient.SendProc("activate");
                    }

                    await notify.NotifyAsync(Resources.msg_addraskey_finished);
                    RegionNavigationService.RequestNavigate(nameof(HomeView), new NavigationParameters() { { "Transition", TransitionType.slideLeft } });
                }
            });
            ReloadCommand = new DelegateCommand<String>(async mode =>
            {
                // "loading" shows the overlay. Any other string, such as the "no-loading" used
                // below, reloads silently, and the empty catch discards every exception from that
                // path.
                if (mode == "loading") {
                    await ReloadWithLoadingAsync();
                } else {
                    try
                    {
                        await DoUserActionAsync(async () => {
                            await service.InstallRasykeFromAocAsync(true);
                        });
                    }
                    catch
                    {
                    }
                }
            });

            // Delivered on the UI dispatcher, so the handler can read IsActive and run commands. A
            // null message or any other Proc value is ignored.
            service.LocalProc.ObserveOnUIDispatcher().Subscribe(x => {
                if(x?.Proc == "activated")
                {
                    if(IsActive && IsLogin.Value)
                    {
                        ReloadCommand.Execute("no-loading");
                    }
                }
            }).AddTo(Disposable);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            if (IsLogin.Value)
            {
                // Each navigation to this view while signed in triggers a silent reload; while
                // signed out, the list stays as it is.
                ReloadCommand.Execute("no-loading");
            }
        }


    }
}
