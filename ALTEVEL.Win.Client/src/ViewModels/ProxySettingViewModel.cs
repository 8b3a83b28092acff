/*
 * Edits proxy host, port, user and password, starting from the saved ProxyConfig exposed by
 * VpnSettingService. Changes to any field feed a dirty flag, and host and port are validated, with
 * their required checks active only once the form is dirty. The save command is enabled only for a
 * dirty form whose host and port have no errors. It writes a new ProxyConfig to the service, saves
 * the option settings, notifies and goes back one journal step, and leaving the view reloads the
 * saved values and clears the dirty state.
 */
using System;
using System.Reactive.Linq;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Win.Client.Extensions;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace ALTEVEL.Win.Client.ViewModels;

public class ProxySettingViewModel : MainViewViewModel
{
    private readonly VpnSettingService service;

    public ProxySettingViewModel(VpnSettingService service, IRegionManager regionManager, NotifyService notify,
        PromptService prompt, LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator,
        AocUserHttpClient client, UserSetting setting, VpnSettingService vpnService)
        : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
    {
        this.service = service;

        ProxySettings = service.ProxySettings;
        // Host is required only after an edit; any non-empty text passes.
        ProxyHost = new ReactiveProperty<string>(ProxySettings.Value.Host).SetValidateNotifyError(x =>
            IsDirty.Value && string.IsNullOrEmpty(x)
                ? Resources.msg_proxy_ip_required
                : null);
        // If the form is dirty and the text is empty, the required message wins; otherwise the
        // text must parse as an int from IPEndPoint.MinPort to MaxPort (0 to 65535). For example,
        // "8080" passes, while "70000" and "80a" get the range message.
        ProxyPort = new ReactiveProperty<string>(ProxySettings.Value.Port.ToString()).SetValidateNotifyError(x =>
            IsDirty.Value && string.IsNullOrEmpty(x)
                ? Resources.msg_proxy_port_required
                : int.TryParse(x, out int intValue) && intValue >= System.Net.IPEndPoint.MinPort && intValue <= System.Net.IPEndPoint.MaxPort
                    ? null
                    : Resources.msg_port_scope);
        ProxyUser = new ReactivePropertySlim<string>(ProxySettings.Value.User);
        ProxyPassword = new ReactivePropertySlim<string>(ProxySettings.Value.PlainPassword);

        // Whether host and port may be edited is taken from the vpnService parameter and passed
        // straight to the view.
        CanChangeProxyHost = vpnService.CanChangeProxyHost;
        CanChangeProxyPort = vpnService.CanChangeProxyPort;

        // Replaces the placeholder from the initializer. Property initializers run before this
        // body, so ResetIsDirtySubject already exists to merge, and the validators above can read
        // IsDirty.Value meanwhile.
        IsDirty = Observable.Merge<bool>(ProxyHost.ChangedAsObservable(),
            ProxyPort.ChangedAsObservable(),
            ProxyUser.ChangedAsObservable(),
            ProxyPassword.ChangedAsObservable(),
            ResetIsDirtySubject).ToReactiveProperty();
        IsDirty.Subscribe(x =>
        {
        });

        // The host and port rules read IsDirty, so they re-run on every field change, including
        // user and password edits that only move the dirty flag.
        ProxyHost.Subscribe(_ => { ReValidation(); });
        ProxyPort.Subscribe(_ => { ReValidation(); });
        ProxyUser.Subscribe(_ => ReValidation());
        ProxyPassword.Subscribe(_ => ReValidation());
        
        // All three must be false: the form is dirty and neither host nor port shows an error.
        var canProxySettings = new[]
        {
            IsDirty.Select(x => !x),
            ProxyHost.ObserveHasErrors,
            ProxyPort.ObserveHasErrors
        }.CombineLatestValuesAreAllFalse();
        ProxySettingsCommand = canProxySettings.ToAsyncReactiveCommand();
        ProxySettingsCommand.Subscribe(async _ =>
        {
            var settings = new ProxyConfig()
            {
                Host = ProxyHost.Value,
                Port = int.Parse(ProxyPort.Value),
                User = ProxyUser.Value,
                PlainPassword = ProxyPassword.Value
            };
            // ProxySettings in this view is this same property, so OnNavigatedFrom later reloads
            // these values; SaveOptionSetting then persists them.
            service.ProxySettings.Value = settings;
            await setting.SaveOptionSetting(false);

            await notify.NotifyAsync(Resources.msg_saved_proxysettings, "", false);
            RegionNavigationService.Journal.GoBack();
        });
    }

    public IReadOnlyReactiveProperty<ProxyConfig> ProxySettings { get; }
    public ReactiveProperty<string> ProxyHost { get; }
    public ReactiveProperty<string> ProxyPort { get; }
    public ReactivePropertySlim<string> ProxyUser { get; }
    public ReactivePropertySlim<string> ProxyPassword { get; }
    public AsyncReactiveCommand ProxySettingsCommand { get; }

    public ReactivePropertySlim<bool> CanChangeProxyHost { get; }
    public ReactivePropertySlim<bool> CanChangeProxyPort { get; }
    private System.Reactive.Subjects.Subject<bool> ResetIsDirtySubject { get; } = new();
    private ReactiveProperty<bool> IsDirty { get; } = new();

    private void ReValidation()
    {
        ProxyHost.ForceValidate();
        ProxyPort.ForceValidate();
    }

    private void ResetDirty()
    {
        ResetIsDirtySubject.OnNext(false);
    }

    public override void OnNavigatedFrom(NavigationContext navigationContext)
    {
        base.OnNavigatedFrom(navigationContext);
        // The next visit starts with an untouched form that shows the saved settings, checked
        // again as untouched.
        ProxyHost.Value = ProxySettings.Value.Host;
        ProxyPort.Value = ProxySettings.Value.Port.ToString();
        ProxyUser.Value = ProxySettings.Value.User;
        ProxyPassword.Value = ProxySettings.Value.PlainPassword;
        // The reset comes after the reloads, whose change emissions would otherwise leave the form
        // dirty.
        ResetDirty();
        ReValidation();
        // Adds Reverse under the "Transition" key, the same key the password view fills with Slide
        // when it navigates home.
        navigationContext.Parameters.Add("Transition", TransitionType.Reverse);
    }
}
