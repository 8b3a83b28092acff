// Stand-in for the navigation types of Prism.Regions (Prism 8): INavigationAware, NavigationContext,
// NavigationParameters and RegionNavigationEventArgs.
using System.Collections;

namespace Prism.Regions
{
    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return _entries.Any(x => x.Key == key);
        }

        /// <summary>
        /// The first value added under the key, or null when there is none.
        /// </summary>
        public object this[string key] => _entries.FirstOrDefault(x => x.Key == key).Value;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NavigationContext
    {
        /// <summary>
        /// The query string of uri is not merged into parameters here, unlike Prism, whose
        /// NavigationContext adds the query's pairs to Parameters.
        /// </summary>
        public NavigationContext(Uri uri, NavigationParameters parameters)
        {
            Uri = uri;
            Parameters = parameters;
        }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class RegionNavigationEventArgs : EventArgs
    {
        public RegionNavigationEventArgs(NavigationContext navigationContext)
        {
            NavigationContext = navigationContext;
        }

        public NavigationContext NavigationContext { get; }

        public Uri Uri => NavigationContext.Uri;
    }
}
