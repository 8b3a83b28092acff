/*
 * Shows the diagnostic results held by the injected service and runs a diagnosis on command. The
 * per-check results are the service's own read-only properties, passed through as they are, while
 * Total is wrapped in a new read-only property here. DiagCommand marks the shared main service as
 * diagnosing, asks the view to reset its scroll and awaits the service. Leaving the view resets
 * the service's results.
 */
namespace ALTEVEL.Win.Client.ViewModels
{
    public class DiagViewModel : MainViewViewModel
    {
        private readonly DiagService service;

        public ReadOnlyReactivePropertySlim<DiagResult?> IP { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> DNS { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> Internet { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> AOC { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> AG { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> LocalService { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> Driver { get; }

        public ReadOnlyReactivePropertySlim<DiagResult?> Total { get; }

        /// <summary>
        /// ReactivePropertyMode.None raises a notification on every set, even when the value is
        /// already true, so each run resets the scroll again.
        /// </summary>
        public ReactivePropertySlim<bool> ResetScroll { get; set; } = new(false, ReactivePropertyMode.None);

        public AsyncReactiveCommand DiagCommand { get; } = new();

        public DiagViewModel(DiagService service, IRegionManager regionManager, NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator, MainService mainService, AocUserHttpClient client) : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
        {
            this.service = service;
            IP = service.IP;
            DNS = service.DNS;
            Internet = service.Internet;
            AOC = service.AOC;
            AG = service.AG;
            LocalService = service.LocalService;
            Driver = service.Driver;
            Total = service.Total.ToReadOnlyReactivePropertySlim();

            // IsDiagnosing is set back to false when DiagAsync ends, also when it throws.
            DiagCommand.Subscribe(async () =>
            {
                // The diagnosing flag lives on the shared main service, so its other subscribers
                // can see that a run is in progress.
                mainService.IsDiagnosing.Value = true;
                ResetScroll.Value = true;

                try
                {
                    await service.DiagAsync();
                }
                finally
                {
                    mainService.IsDiagnosing.Value = false;
                }
            });
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
            service.ResetResult();
        }
    }
}
