/*
 * Lets the user pick a DoH key file, register it and turn on DNS filtering. The add command loads
 * the picked file into the service, copies it to the temp folder and prompts for the key secret.
 * It then navigates home, applies filtering from the temp copy under a loading dialog and reports
 * the outcome from the service's status. After a successful copy, the temp copy is deleted on
 * every exit path.
 */
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Extensions;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;

namespace ALTEVEL.Win.Client.ViewModels
{
    public class DnsFilterSettingViewModel : MainViewViewModel
    {
        private readonly DnsFilterSettingService service;

        public ReadOnlyReactivePropertySlim<DohStatus> DnsFilteringStatus { get; }

        public ReadOnlyReactiveCollection<RasKeyItemViewModel> RasKeys { get; }

        public ICollectionView RasKeyListView { get; }

        public DelegateCommand AddDnsProfileCommand { get; }

        public DnsFilterSettingViewModel(DnsFilterSettingService service, IRegionManager regionManager, NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator, AocUserHttpClient client) : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
        {
            this.service = service;
            DnsFilteringStatus = service.DnsFilteringStatus.ToReadOnlyReactivePropertySlim();

            AddDnsProfileCommand = new(
                async () =>
                {
                    var dialog = new OpenFileDialog()
                    {
                        Filter = Properties.Resources.label_dohkey_file_filter,
                        Title = Properties.Resources.msg_addraskey_filebrowser
                    };

                    // ShowDialog returns bool?, and 'is not true' treats both false and null as a
                    // cancel.
                    if (dialog.ShowDialog() is not true)
                        return;

                    var dohKeyFileInfo = new FileInfo(dialog.FileName);
                    // The file is loaded before the copy, but the load's success flag is checked
                    // only after copying, so a failed load still creates a temp copy and then
                    // deletes it.
                    service.LoadDohKeyFile(dohKeyFileInfo);
                    var appTmpPath = Path.GetTempPath();
                    var newDohKeyPath = Path.Combine(appTmpPath, dohKeyFileInfo.Name);
                    try
                    {
                        File.Copy(dohKeyFileInfo.FullName, newDohKeyPath, true);
                    }
                    catch
                    {
                        // A copy that throws for any reason ends the command with an access-denied
                        // notice.
                        notify.Notify(Properties.Resources.err_dohkey_access_denied);
                        return;
                    }

                    if (service.IsLoadDohKeySuccess.Value is false)
                    {
                        File.Delete(newDohKeyPath);
                        return;
                    }

                    // A cancelled secret prompt discards the temp copy and leaves filtering
                    // untouched.
                    if (await prompt.PromptAsync<DohKeySecretDialogViewModel>() is false)
                    {
                        File.Delete(newDohKeyPath);
                        return;
                    }

                    await notify.NotifyAsync(Properties.Resources.msg_dnsfiltering_registered);

                    var navigationParameter = new NavigationParameters
                    {
                        { "Transition", TransitionType.SideMenu },
                    };
                    // Navigation to the home view happens before applying, so the apply runs under
                    // the loading dialog after the view has changed.
                    RegionNavigationService.RequestNavigate("HomeView", navigationParameter);

                    try
                    {
                        await loading.LoadAsync(async () =>
                        {
                            await service.ApplyDnsFilterAsync(newDohKeyPath);
                        }, "", "", false);
                    }
                    finally
                    {
                        // The temp copy is deleted once applying is done, also when applying throws.
                        File.Delete(newDohKeyPath);
                    }

                    // The outcome is read from the status property after applying, not from a
                    // return value. Only Running counts as started, and only then is status
                    // monitoring begun.
                    if (DnsFilteringStatus.Value != DohStatus.Running)
                        await notify.NotifyErrorAsync(Properties.Resources.err_dnsfiltering_cannot_start);
                    else
                    {
                        await notify.NotifyAsync(Properties.Resources.msg_dnsfiltering_utilized);
                        await service.StartDohStatusMonitoringAsync();
                    }
                });
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
        }
    }
}
