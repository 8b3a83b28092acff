/*
 * Drives a form that sets, changes or clears the password held by PasswordSettingService. The
 * service's current state (InUse) and the user's toggle (UsePassword) pick one of three modes, and
 * that mode sets both the button label and the success message. Field edits feed a dirty flag, and
 * the validators stay silent until the form is dirty, so every flip of the flag or toggle forces
 * all three fields to revalidate. The OK command is enabled only for a dirty, error-free form; it
 * calls the service and, on success, notifies and navigates to HomeView, while leaving the view
 * clears the fields and the dirty state.
 */
using System;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Win.Client.Extensions;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace ALTEVEL.Win.Client.ViewModels;

public class PasswordSettingViewModel : MainViewViewModel
{
    /// <summary>
    /// Six to twenty ASCII letters or digits and nothing else: "abc123" matches, but "abc12" and
    /// "abc-123" do not.
    /// </summary>
    private static readonly Regex passwordPattern = new Regex("^[0-9a-zA-Z]{6,20}$");
    private readonly PasswordSettingService service;
    /// <summary>
    /// Success text for the current mode, written as a side effect of the Mode selector and copied
    /// by the OK handler.
    /// </summary>
    private string okMessage;

    public PasswordSettingViewModel(PasswordSettingService service, IRegionManager regionManager,
        NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession,
        IEventAggregator eventAggregator, AocUserHttpClient client)

        : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
    {
        this.service = service;

        // Placeholder so that the validators built below, which read IsDirty.Value, find a
        // non-null flag until the merged flag replaces it; both flags are added to Disposable.
        IsDirty = new ReactiveProperty<bool>().AddTo(Disposable);
        ResetIsDirtySubject = new System.Reactive.Subjects.Subject<bool>().AddTo(Disposable);

        InUse = service.UsePassword;
        UsePassword = new ReactivePropertySlim<bool>(service.UsePassword.Value);
        // Not in use gives set; in use with the toggle on gives change; in use with the toggle off
        // gives clear. Each emission of either source also rewrites okMessage.
        Mode = Observable.Merge(UsePassword, InUse).Select(_ =>
        {
            if (!InUse.Value)
            {
                okMessage = Resources.msg_passwd_set;
                return Resources.button_set_passwd;
            }

            if (InUse.Value && UsePassword.Value)
            {
                okMessage = Resources.msg_passwd_changed;
                return Resources.button_change_passwd;
            }

            okMessage = Resources.msg_passwd_cleared;
            return Resources.button_clear_passwd;
        }).ToReadOnlyReactivePropertySlim().AddTo(Disposable);

        // A current password is required for change and clear, that is whenever one is in use, but
        // only once the form is dirty.
        CurrentPassword = new ReactiveProperty<string>()
            .SetValidateNotifyError(x => IsDirty.Value && InUse.Value && string.IsNullOrEmpty(x)
                ? Resources.msg_enter_passwd
                : null).AddTo(Disposable);
        // New and confirm share one rule: they are checked against the pattern only while the form
        // is dirty and the toggle is on, so clear mode never flags them.
        NewPassword = new ReactiveProperty<string>().SetValidateNotifyError(ValidateNotifyErrorNewPassword).AddTo(Disposable);
        ConfirmPassword = new ReactiveProperty<string>().SetValidateNotifyError(ValidateNotifyErrorNewPassword).AddTo(Disposable);

        // The flag takes the latest value from any field's change stream or from
        // ResetIsDirtySubject, which is created earlier so it can be merged here.
        IsDirty = Observable.Merge<bool>(UsePassword.ChangedAsObservable(),
            CurrentPassword.ChangedAsObservable(),
            NewPassword.ChangedAsObservable(),
            ConfirmPassword.ChangedAsObservable(),
            ResetIsDirtySubject).ToReactiveProperty().AddTo(Disposable);

        // The validators read IsDirty, so a flip of the flag alone must re-run them.
        IsDirty.Subscribe(x => { ReValidation(); }).AddTo(Disposable);

        UsePassword.Subscribe(x =>
        {
            // Turning the toggle off over an existing password means clear, so new and confirm are
            // blanked and the values sent to the service are empty.
            if (InUse.Value && !x)
            {
                NewPassword.Value = string.Empty;
                ConfirmPassword.Value = string.Empty;
            }

            ReValidation();
        }).AddTo(Disposable);

        // Enabled only when every item is false: the form is dirty, no field has an error, and the
        // toggle and InUse are not both off, since then there is nothing to set or clear.
        var canOk = new[]
        {
            IsDirty.Select(x => !x),
            CurrentPassword.ObserveHasErrors,
            NewPassword.ObserveHasErrors,
            ConfirmPassword.ObserveHasErrors,
            new IObservable<bool>[]
            {
                UsePassword,
                InUse
            }.CombineLatestValuesAreAllFalse()
        }.CombineLatestValuesAreAllFalse();
        OkCommand = canOk.ToAsyncReactiveCommand().AddTo(Disposable);
        OkCommand.Subscribe(async _ =>
        {
            // A mismatch only matters when a new password is being set; the command stays usable
            // after the error.
            if (UsePassword.Value && NewPassword.Value != ConfirmPassword.Value)
            {
                notify.NotifyError(Resources.err_passwd_unmatch);
                return;
            }

            // Copied before the await because, if InUse emits during the call, the Mode selector
            // would overwrite okMessage.
            var message = okMessage;
            await service.SetPasswordAsync(UsePassword.Value, CurrentPassword.Value, NewPassword.Value);
            // On failure nothing more happens here, and the view and its fields stay as they are.
            if (service.IsSetPasswordSuccess.Value)
            {
                await notify.NotifyAsync(message, "", false);
                var parameters = new NavigationParameters();
                parameters.Add("Transition", TransitionType.Slide);
                RegionNavigationService.RequestNavigate("HomeView", parameters);
            }
        }).AddTo(Disposable);
    }

    public ReadOnlyReactivePropertySlim<bool> InUse { get; }
    public ReactivePropertySlim<bool> UsePassword { get; }
    public ReactiveProperty<string> CurrentPassword { get; }
    public ReactiveProperty<string> NewPassword { get; }
    public ReactiveProperty<string> ConfirmPassword { get; }
    public ReadOnlyReactivePropertySlim<string> Mode { get; }
    public AsyncReactiveCommand OkCommand { get; }

    private System.Reactive.Subjects.Subject<bool> ResetIsDirtySubject { get; }
    private ReactiveProperty<bool> IsDirty { get; }

    /// <summary>
    /// ForceValidate re-runs each validator on its unchanged value; this is needed because the
    /// rules depend on IsDirty, InUse and UsePassword, not on the value alone.
    /// </summary>
    private void ReValidation()
    {
        CurrentPassword.ForceValidate();
        NewPassword.ForceValidate();
        ConfirmPassword.ForceValidate();
    }

    private void ResetDirty()
    {
        ResetIsDirtySubject.OnNext(false);
    }

    public override void OnNavigatedFrom(NavigationContext navigationContext)
    {
        base.OnNavigatedFrom(navigationContext);

        // Blanking the fields emits changes that mark the form dirty, so the reset must come after
        // them; revalidation then clears the errors the blank fields would otherwise show.
        CurrentPassword.Value = string.Empty;
        NewPassword.Value = string.Empty;
        ConfirmPassword.Value = string.Empty;
        ResetDirty();
        ReValidation();
    }
    private string ValidateNotifyErrorNewPassword(string x)
    {
        return IsDirty.Value && UsePassword.Value && !ValidateNewPassword(x)
            ? Resources.msg_passwd_condition
            : null;
    }

    /// <summary>
    /// Null fails outright rather than reaching the regex.
    /// </summary>
    private static bool ValidateNewPassword(string x)
    {
        return x != null && passwordPattern.IsMatch(x);
    }
}
