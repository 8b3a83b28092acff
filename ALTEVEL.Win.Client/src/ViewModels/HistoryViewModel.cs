/*
 * Exposes the service's history entries to the view as a read-only collection that follows the
 * service's changes, with a default view sorted newest first.
 */
using ALTEVEL.Core.Const;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Win.Client.Views;
using Prism.Events;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.ComponentModel;
using System.Windows.Data;

namespace ALTEVEL.Win.Client.ViewModels
{
    public class HistoryViewModel : MainViewViewModel
    {
        private readonly HistoryService service;

        public ReadOnlyReactiveCollection<History> Histories { get; }
        public ICollectionView HistoryListView { get; }

        public HistoryViewModel(HistoryService service, IRegionManager regionManager, NotifyService notify, PromptService prompt, LoadingService loading, LoginSession loginSession, IEventAggregator eventAggregator, AocUserHttpClient client)
            : base(regionManager, notify, prompt, loading, loginSession, eventAggregator, client)
        {
            this.service = service;

            // The wrapper mirrors additions and removals in the service collection and is
            // registered with the inherited Disposable so its subscription can be released.
            Histories = service.Histories.ToReadOnlyReactiveCollection().AddTo(Disposable);

            // The default view is shared, so controls bound directly to Histories also see this
            // sort.
            HistoryListView = CollectionViewSource.GetDefaultView(Histories);
            // Descending on CreatedDate puts an entry created later above an earlier one.
            HistoryListView.SortDescriptions.Add(new SortDescription(nameof(History.CreatedDate), ListSortDirection.Descending));
        }
    }
}
