/*
 * Base view model for views shown in the "ContentRegion": it holds the shared services, tracks
 * navigation parameters, and wraps server calls so that an unauthorized response leads to a token
 * refresh or a fresh login. OnNavigatedTo captures a transition and an optional redirect target.
 * RedirectIfDestExists later navigates to that target, and OnNavigatedFrom clears it. LoginAsync
 * either sends the user to VpnSettingView, passing this view's name as the redirect, or replays
 * the last login. DoUserActionAsync falls back to LoginAsync when refreshing the token fails.
 */
using ALTEVEL.Core;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Win.Client.ViewHelper.PubSubEvents;
using ALTEVEL.Win.Client.Views;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Reactive.Bindings;
using System;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace ALTEVEL.Win.Client.ViewModels
{
    public abstract class MainViewViewModel : BindableBase, IDisposable, INavigationAware
    {
        protected readonly IRegionManager regionManager;
        protected readonly NotifyService notify;
        protected readonly PromptService prompt;
        protected readonly LoadingService loading;
        protected readonly LoginSession loginSession;
        protected readonly IEventAggregator eventAggregator;
        protected readonly AocUserHttpClient client;

        protected IRegionNavigationService RegionNavigationService { get; set; }
        /// <summary>
        /// Derived view models may override this; the default reports StoppedProperly and never
        /// changes.
        /// </summary>
        public virtual IReadOnlyReactiveProperty<ConnectionStatus> Status { get; } = new DummyStatus();
        public ReactivePropertySlim<TransitionType> Transition { get; } = new ReactivePropertySlim<TransitionType>();
        /// <summary>
        /// Set while DoUserActionAsync is handling an unauthorized response, and reset when its
        /// loop ends.
        /// </summary>
        public ReactivePropertySlim<bool> IsHandlingAuthError { get; } = new ReactivePropertySlim<bool>();
        protected bool IsActive { get; set; }
        protected string ViewName { get; set; }
        /// <summary>
        /// Name of a view to return to, taken from the "Redirect" navigation parameter.
        /// </summary>
        protected string RedirectViewName { get; set; }
        /// <summary>
        /// True only while the action passed to DoUserActionAsync is running; cleared after the
        /// action returns or fails with an unauthorized response.
        /// </summary>
        protected bool IsBeforeRefreshAccessToken { get; set; }
        protected CompositeDisposable Disposable { get; } = new CompositeDisposable();

        public MainViewViewModel(
            IRegionManager regionManager,
            NotifyService notify,
            PromptService prompt,
            LoadingService loading,
            LoginSession loginSession,
            IEventAggregator eventAggregator,
            AocUserHttpClient client)
        {
            this.regionManager = regionManager;
            this.notify = notify;
            this.loading = loading;
            this.prompt = prompt;
            this.loginSession = loginSession;
            this.eventAggregator = eventAggregator;
            this.client = client;

            // Computed once from the runtime type, so each derived class gets its own name.
            ViewName = GetViewName();

            // The navigation service is captured only if the region exists at construction;
            // otherwise it stays null, and LoginAsync and RedirectIfDestExists depend on it.
            if (regionManager.Regions.ContainsRegionWithName("ContentRegion"))
            {
                RegionNavigationService = regionManager.Regions["ContentRegion"].NavigationService;
            }
        }

        public void Dispose()
        {
            Disposable.Dispose();
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Each parameter is optional; a missing or wrongly typed value leaves the property
            // unchanged.
            if (navigationContext.Parameters.ContainsKey("Transition"))
            {
                var p = navigationContext.Parameters["Transition"];
                if (p is TransitionType type)
                {
                    Transition.Value = type;
                }
            }
            if (navigationContext.Parameters.ContainsKey("Redirect"))
            {
                if (navigationContext.Parameters["Redirect"] is string s)
                {
                    RedirectViewName = s;
                }
            }
            IsActive = true;
        }

        /// <summary>
        /// Returning true lets the region reuse this existing instance instead of creating a new
        /// one.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Resets per-visit state so a later visit does not inherit the old transition or redirect.
        /// </summary>
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            Transition.Value = TransitionType.None;
            IsActive = false;
            RedirectViewName = null;
        }

        protected async Task LoginAsync(Func<Task> onSucceeded = null, Func<Task> onFailed = null, Func<Task> onCompleted = null)
        {
            Log.Debug("Start Login.");
            // If there is no previous login to replay, or a browser error occurred, the user is
            // sent to the settings view to sign in, and none of the callbacks run.
            if (loginSession.LatestLoginType is LoginType.NONE || loginSession.HasBrowserError)
            {
                Log.Debug("No latest login record or browser error.");
                // ViewName is passed as Redirect, which OnNavigatedTo stores as RedirectViewName
                // when the target view model derives from this class.
                RegionNavigationService.RequestNavigate(nameof(VpnSettingView), new NavigationParameters
                {
                    { "Transition", TransitionType.FlyIn },
                    { "Redirect", ViewName },
                });
                // VpnSettingView handles this by scrolling to its bottom when it has a field named
                // loginCard.
                eventAggregator.GetEvent<ScrollToElementEvent>().Publish("loginCard");
                Log.Debug("Navigated to VpnSettingView.");
            }
            else
            {
                // The replayed login runs under the loading indicator, and its outcome is then
                // read from IsLogin.
                await loading.LoadAsync(async () =>
                {
                    await loginSession.LoginLatestAsync();
                });
                if (loginSession.IsLogin.Value)
                {
                    if (onSucceeded != null)
                    {
                        await onSucceeded.Invoke();
                    }
                }
                else if (onFailed != null)
                {
                    await onFailed.Invoke();
                }
                else
                {
                    // This default message is shown only when no failure callback is given.
                    await notify.NotifyAsync(Resources.msg_login_failed);
                }
                // Runs after either outcome of the replayed login.
                if (onCompleted != null)
                {
                    await onCompleted.Invoke();
                }
            }
        }

        /// <summary>
        /// Runs action and treats an unauthorized HTTP error, or a predicate that returns true
        /// after the action, as an expired token. Example: on the first 401 the token refresh
        /// succeeds and the action runs again; a second 401 shows a message and stops. If the
        /// refresh fails, the session is cleared, the user is told, and LoginAsync runs. The action
        /// then repeats only if that login succeeded.
        /// </summary>
        protected async Task DoUserActionAsync(Func<Task> action, Func<bool> predicate = null)
        {
            var retry = false;
            var hasTokenRefreshedOnce = false;
            do
            {
                // Chosen before each attempt from the current login state.
                var errMsg = loginSession.IsLogin.Value ?
                    Resources.msg_login_expired_session : Resources.msg_login_required;
                try
                {
                    IsBeforeRefreshAccessToken = true;
                    await action();
                    IsBeforeRefreshAccessToken = false;
                    if (predicate != null && predicate())
                    {
                        // Sends a predicate-detected failure through the same handling as a real
                        // 401.
                        throw new HttpRequestException(null, null, System.Net.HttpStatusCode.Unauthorized);
                    }
                    retry = false;
                }
                catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    retry = true;
                    IsBeforeRefreshAccessToken = false;
                    IsHandlingAuthError.Value = true;
                    // An unauthorized response after a successful refresh in this call is not
                    // retried.
                    if (hasTokenRefreshedOnce)
                    {
                        await notify.NotifyAsync(Resources.msg_auth_failed_another_user_raskey);
                        break;
                    }
                    // After a successful refresh the loop runs the action again.
                    // IsHandlingAuthError stays true on this path until the loop ends.
                    if (await client.RefreshTokenAsync())
                    {
                        hasTokenRefreshedOnce = true;
                    }
                    else
                    {
                        // A session that still reports being logged in is cleared before the user
                        // is asked to log in again.
                        if (loginSession.IsLogin.Value)
                        {
                            errMsg = Resources.msg_login_expired_session;
                            loginSession.Clear(false);
                        }
                        await notify.NotifyAsync(errMsg);
                        await LoginAsync();
                        // If the login failed, the loop ends. Otherwise the action is tried again,
                        // and another refresh is still allowed.
                        if (!loginSession.IsLogin.Value)
                        {
                            retry = false;
                        }
                        IsHandlingAuthError.Value = false;
                    }
                }
            }
            while (retry);
            // Covers the success path and the break after a second failure.
            IsHandlingAuthError.Value = false;
        }

        /// <summary>
        /// Returns to the view that sent the user here. It does nothing when there is no redirect
        /// target.
        /// </summary>
        protected void RedirectIfDestExists()
        {
            if (!string.IsNullOrEmpty(RedirectViewName))
            {
                RegionNavigationService.RequestNavigate(RedirectViewName, new NavigationParameters
                {
                    { "Transition", TransitionType.FlyIn },
                });
            }
        }

        private string GetViewName()
        {
            // Removes every "Model" from the type name, so HomeViewModel becomes HomeView, which
            // can then serve as a navigation target.
            return GetType().Name.Replace("Model", "");
        }

        /// <summary>
        /// Placeholder status that reports StoppedProperly, raises no change events and never calls
        /// subscribers.
        /// </summary>
        private readonly struct DummyStatus : IReadOnlyReactiveProperty<ConnectionStatus>
        {
            public ConnectionStatus Value => ConnectionStatus.StoppedProperly;
            object IReadOnlyReactiveProperty.Value => ConnectionStatus.StoppedProperly;
            event System.ComponentModel.PropertyChangedEventHandler System.ComponentModel.INotifyPropertyChanged.PropertyChanged
            {
                add { }
                remove { }
            }
            public void Dispose() { }
            /// <summary>
            /// Returns itself as the subscription handle, whose Dispose does nothing.
            /// </summary>
            public IDisposable Subscribe(IObserver<ConnectionStatus> observer) => this;
        }
    }
}
