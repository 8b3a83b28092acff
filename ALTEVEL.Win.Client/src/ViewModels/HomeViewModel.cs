/*
 * Drives the home screen of the connection client. It turns the observable state exposed by
 * HomeService (connection status, selected RAS sequence, DNS filtering status, forced-VPN policy)
 * into read-only reactive properties for the view to bind to. It also wires commands for selecting
 * a server, connecting, disconnecting and repairing DNS filtering errors. Most derived values use
 * CombineLatest, so they recompute whenever any input changes, and are added to Disposable to be
 * released with the view model. Connect and disconnect pass through prompts before calling the
 * service, and a disconnect under active forced VPN ends in an error notification instead.
 */
using ALTEVEL.Core;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Extensions;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using MahApps.Metro.Controls.Dialogs;
using Prism.Events;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Data;
using ALTEVEL.Win.Client;

namespace ALTEVEL.Win.Client.ViewModels
{
    public class HomeViewModel : MainViewViewModel
    {
        private readonly HomeService service;
        /// <summary>
        /// Checked at the start of ConnectCommand; while it is true a new connect request is logged
        /// and dropped.
        /// </summary>
        private bool isOperating;

        public ReactiveProperty<Brush> ButtonColor { get; set; }
        public ReactiveProperty<bool> IsButtonEnabled { get; }
        public ReadOnlyReactivePropertySlim<RasKeyItemViewModel> SelectedRasKey { get; }
        public ReadOnlyReactivePropertySlim<RasSequence> SelectedRasSeq { get; }
        public ReadOnlyReactivePropertySlim<string> DisplayStatus { get; }
        public override ReadOnlyReactivePropertySlim<ConnectionStatus> Status => status;
        public ReadOnlyReactivePropertySlim<bool> IsDisconnecting { get; }
        public ReadOnlyReactivePropertySlim<bool> CanSelect { get; set; }
        public ReadOnlyReactivePropertySlim<bool> IsDisabledDnsFiltering { get; }
        public ReadOnlyReactivePropertySlim<bool> IsEnabledDnsFiltering { get; }
        public ReadOnlyReactivePropertySlim<DohStatus> DnsFilteringStatus { get; }
        public ReadOnlyReactivePropertySlim<bool> IsNotInUseDnsFiltering { get; }
        public ReadOnlyReactivePropertySlim<bool> IsUnderAg { get; }
        public ReadOnlyReactivePropertySlim<bool> IsUnderAgFromDnsFilter { get; }
        public ReadOnlyReactivePropertySlim<bool> ShouldShowUnderAgNotifyIcon { get; }
        public ReadOnlyReactivePropertySlim<bool> ShouldShowDnsFilteringErrorIcon { get; }
        public ReadOnlyReactivePropertySlim<string> DohErrorMessage { get; }
        /// <summary>
        /// Backing field for the overridden Status; it must be assigned before any property below
        /// that reads Status is built.
        /// </summary>
        private readonly ReadOnlyReactivePropertySlim<ConnectionStatus> status;
        public ReadOnlyReactivePropertySlim<bool> HasRaskey { get; }
        public ReadOnlyReactivePropertySlim<bool> ShouldShowSettingNotification { get; }
        public ReadOnlyReactivePropertySlim<bool> ShouldShowFixDnsFilteringErrorButton { get; } 

        // ForceVPN関連公開メンバ
        public IReadOnlyReactiveProperty<bool> UseForceVpn { get; }
        public ReadOnlyReactivePropertySlim<bool> IsForceVpnEnabled { get; }
        public ReadOnlyReactivePropertySlim<string> ForceVpnPopUpMessage { get; }
        
        // 公開メンバ
        public ReadOnlyReactiveCollection<RasKeyItemViewModel> RasKeys { get; }
        public System.ComponentModel.ICollectionView RasKeyListView { get; }
        public AsyncReactiveCommand<object[]> SelectionChangedCommand { get; }
        public AsyncReactiveCommand ConnectCommand { get; } = new AsyncReactiveCommand();
        public AsyncReactiveCommand DisconnectCommand { get; }
        public AsyncReactiveCommand<DohStatus> FixDnsFilteringErrorCommand { get;} = new AsyncReactiveCommand<DohStatus>();

        public HomeViewModel(HomeService service, Prism.Regions.IRegionManager regionManager, NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession, ObservablePolicyStatus policyStatus, IEventAggregator eventAggregator, AocUserHttpClient client) :
            base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
        {
            this.service = service;
            isOperating = false;

            UseForceVpn = policyStatus.UseForceVpn;
            // True only when policy requires forced VPN and the global IP is not excluded; for
            // example useForceVpn=true with isExcludeGip=true gives false, so the popup shows the
            // excluded-global-IP message.
            IsForceVpnEnabled = UseForceVpn.CombineLatest(service.IsExcludedGlobalIpFromForcedVpn, (useForceVpn, isExcludeGip) => useForceVpn && !isExcludeGip).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            ForceVpnPopUpMessage = IsForceVpnEnabled.Select(enabled => enabled ? Resources.msg_forcevpn_popup : Resources.msg_forcevpn_excluded_globalip).ToReadOnlyReactivePropertySlim().AddTo(Disposable);

            IsButtonEnabled = new ReactiveProperty<bool>().AddTo(Disposable);
            ButtonColor = new ReactiveProperty<Brush>().AddTo(Disposable);
            IsButtonEnabled.Value = true;
            SelectedRasSeq = service.SelectedRasSeq.ToReadOnlyReactivePropertySlim();
            IsDisconnecting = service.IsDisconnecting.ObserveOnUIDispatcher().ToReadOnlyReactivePropertySlim().AddTo(Disposable);

            ButtonColor = ReactiveProperty.ToReactiveProperty(ButtonColor);
            DnsFilteringStatus = service.DnsFilteringStatus;
            IsUnderAg = service.IsUnderAg;
            IsUnderAgFromDnsFilter = service.IsUnderAgFromDnsFilter;
            
            // The three DNS filtering flags split DohStatus: AgDoh sets only this one, NotSet or
            // KanjaDoh sets only IsNotInUseDnsFiltering, and every other value sets only
            // IsDisabledDnsFiltering.
            IsEnabledDnsFiltering = DnsFilteringStatus.Select(x => x == DohStatus.AgDoh).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            IsDisabledDnsFiltering = DnsFilteringStatus.Select(x => x is not (DohStatus.NotSet or DohStatus.KanjaDoh or DohStatus.AgDoh)).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            IsNotInUseDnsFiltering = DnsFilteringStatus.Select(x => x is DohStatus.NotSet or DohStatus.KanjaDoh).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            // While DNS traffic goes through Ag, the service's error text is replaced by the fixed
            // via-Ag message.
            DohErrorMessage = service.DohErrorMessage.CombineLatest(IsUnderAgFromDnsFilter, (doherr, underAg) => (!underAg) ? doherr : Resources.msg_doh_via_ag).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            
            RasKeys = service.RasKeys.ToReadOnlyReactiveCollection(x => new RasKeyItemViewModel(x)).AddTo(Disposable);
            // GetDefaultView returns one shared view per collection, so this sort applies to every
            // control bound to RasKeys: by Description, with RasSeq breaking ties.
            RasKeyListView = CollectionViewSource.GetDefaultView(RasKeys);
            RasKeyListView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Description", System.ComponentModel.ListSortDirection.Ascending));
            RasKeyListView.SortDescriptions.Add(new System.ComponentModel.SortDescription("RasSeq", System.ComponentModel.ListSortDirection.Ascending));
            // The value follows the selected sequence by lookup, but any item added to or
            // replacing one in RasKeys also becomes the current value, even if its RasSeq differs
            // from the selected one.
            SelectedRasKey = SelectedRasSeq.Select(x => RasKeys.FirstOrDefault(y => y.RasSeq == x))
                .Merge(RasKeys.ObserveAddChanged())
                .Merge(RasKeys.ObserveReplaceChanged().Select(x => x.NewItem))
                .ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddTo(Disposable);
            // Recomputed on every collection change; the initial value is taken from the current
            // contents because no change event has fired yet.
            HasRaskey = service.RasKeys.ToCollectionChanged().Select(_ => service.RasKeys.Any()).ToReadOnlyReactivePropertySlim(initialValue: service.RasKeys.Any()).AddTo(Disposable);
            HasRaskey.SubscribeAsync(async x => {
                // When the list becomes empty, auto-connect options are reset and persisted, so
                // auto-connect cannot point at a server that no longer exists.
                if (!x)
                {
                    service.ResetAutoConnectOptions();
                    await service.SaveOptionSetting();
                }
            });
            
            // The setup notification appears only when there are no server keys and DNS filtering
            // has never been set.
            ShouldShowSettingNotification = HasRaskey.CombineLatest(DnsFilteringStatus, (x,y) => !x && y == DohStatus.NotSet).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            // The repair runs inside the loading service, which wraps the service call for its
            // whole duration.
            FixDnsFilteringErrorCommand.Subscribe(async x => await loading.LoadAsync(() => service.FixDnsFilteringErrorAsync(x)));
            status = service.Status.ObserveOnUIDispatcher().ToReadOnlyReactivePropertySlim().AddTo(Disposable); 
            // The repair button is offered only outside the Connected and Checking states and only
            // for the Error or Query DNS statuses.
            ShouldShowFixDnsFilteringErrorButton = Status.CombineLatest(DnsFilteringStatus, (x, y) => x != ConnectionStatus.Connected && x != ConnectionStatus.Checking && (y is DohStatus.Error or DohStatus.Query)).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            
            ShouldShowUnderAgNotifyIcon = IsUnderAg.CombineLatest(Status, UseForceVpn, (x, y, z) => x && !y.ConnectingOrConnected() && z).ToReadOnlyReactivePropertySlim();
            ShouldShowDnsFilteringErrorIcon = DnsFilteringStatus.CombineLatest(IsUnderAgFromDnsFilter, Status, (x, y, z) => (x is DohStatus.Error or DohStatus.Query) && y && !z.ConnectingOrConnected()).ToReadOnlyReactivePropertySlim();
            
            // With a matching key the text is its Description, otherwise the default label; in the
            // AgFilteringReady state, the ready label, a newline, the IP label, the IP, ") " and
            // the default label are prefixed to it.
            DisplayStatus = service.AgIp.CombineLatest(SelectedRasSeq, Status, (ip, rasSeq, st) =>
            {
                var selectedServer = RasKeys.FirstOrDefault(x => x.RasSeq == rasSeq);
                var displayMsg = (selectedServer == null) ? Resources.text_label_status_default : selectedServer.Description;
                return (st == ConnectionStatus.AgFilteringReady) ? Resources.text_label_status_agfilteringready+"\n"+Resources.text_label_ip1+ip+") " + Resources.text_label_status_default + displayMsg : displayMsg;
            }).ToReadOnlyReactivePropertySlim().AddTo(Disposable);
            SelectionChangedCommand = new AsyncReactiveCommand<object[]>();
            SelectionChangedCommand.Subscribe(async xs =>
            {
                // Cast throws if any selected item is not a RasKeyItemViewModel; an empty
                // selection returns early and keeps the previous choice.
                var list = xs.Cast<RasKeyItemViewModel>().ToList();
                if (!list.Any()) return;
                // Picks the first RasSeq in RasKeys order, not sorted view order, that is among
                // the selected items; with RasKeys ordered [2, 5] and selection {5, 2}, sequence 2
                // is chosen.
                service.SelectedRasSeq.Value = RasKeys.Select(x => x.RasSeq).FirstOrDefault(x => list.Select(y => y.RasSeq).Contains(x));
            }).AddTo(Disposable);

            // Selection is allowed only while disconnected or failed and while forced VPN is not
            // in effect.
            CanSelect = Status.Select(st=>st.DisconnctedOrFailed()).CombineLatest(IsForceVpnEnabled,(x,y) => x && y==false).ToReadOnlyReactivePropertySlim();
            // Replaces the instance from the property initializer; the command can execute only
            // when the service is not monitoring, the status is disconnected or failed, and a
            // sequence is selected. ObserveOn uses the context current at construction.
            ConnectCommand = service.IsMonitoring.CombineLatest(Status, SelectedRasSeq, (x, y, z) => !x && y.DisconnctedOrFailed() && z != null).ObserveOn(SynchronizationContext.Current).ToAsyncReactiveCommand().AddTo(Disposable);
            ConnectCommand.Subscribe(async x =>
            {
                if (isOperating)
                {
                    Log.Debug("Canceled because isConnecting is true!");
                    return;
                }

                // Set before any prompt, so it stays true even if the password step below aborts.
                service.IsFirstConnect.Value = true;

                if (service.UsePassword.Value)
                {
                    // A cancelled password dialog aborts; after a completed dialog, an invalid
                    // password also aborts without notice.
                    if (await prompt.PromptAsync<PasswordDialogViewModel>() == false)
                    {
                        isOperating = false;
                        return;
                    }
                    if (!service.IsPasswordValid.Value) return;
                }

                // The second delegate is true when the service's last error code is Auth; it is
                // passed to the base class along with the connect action.
                await DoUserActionAsync(
                    async () =>
                    {
                        await service.ConnectAsync(true);
                    },
                    () => service.NocErrorCode.Value == NocErrorCode.Auth);
            }).AddTo(Disposable);

            // Disconnect is enabled while connecting or connected and no disconnect is already
            // running.
            DisconnectCommand = Status.CombineLatest(IsDisconnecting, (st, discon) => st.ConnectingOrConnected() && discon == false).ToAsyncReactiveCommand().AddTo(Disposable);
            DisconnectCommand.Subscribe(async x =>
            {
                var isOwnerConfirmed = false;
                // Under forced VPN the owner password dialog replaces the usual confirmation, and
                // isOwnerConfirmed records which path was taken.
                if (IsForceVpnEnabled.Value)
                {
                    isOwnerConfirmed = true;
                    if (!await prompt.PromptAsync<OwnerPasswordDialogViewModel>().ConfigureAwait(true))
                        return;
                }
                else
                {
                    // The confirmation names the server through SelectedRasKey's Description.
                    var msg = string.Format(Resources.msg_confirm_disconnect, SelectedRasKey.Value.Description);
                    if (!await notify.ConfirmAsync(msg))
                        return;
                }

                // ForceVPNが適用されている場合切断をブロック
                if (IsForceVpnEnabled.Value == true)
                {
                    // 「サーバーから切断しようとしました」ポップアップを表示する
                    await notify.NotifyErrorAsync(Resources.err_forcevpn_enabled);
                }
                else 
                {
                    // This branch also runs when forced VPN was on as the owner dialog opened but
                    // is off by the time it is re-read here.
                    await service.DisconnectAsync();
                    if (isOwnerConfirmed)
                    {
                        // ForceVPN機能が有効な場合，内蔵のVPNサーバへの接続情報を切断
                        await service.RemoveRasKey(SelectedRasSeq.Value).ConfigureAwait(true);
                        service.ResetAutoConnectOptions();
                        await service.SaveOptionSetting();
                    }
                }
            }).AddTo(Disposable);
        }
    }
}
