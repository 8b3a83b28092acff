// Stand-in for the region navigation of Prism.Regions (Prism 8): IRegionManager, RegionManager with its
// attached properties, the region collection, a region on a ContentControl host, its navigation
// service and its journal. Views are registered by name and created through the app's container; a
// view already in the region is reused when its view model says it is the target.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
    }

    public interface IRegionCollection
    {
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);

        void Add(IRegion region);
    }

    public interface IRegion
    {
        string Name { get; }

        IRegionNavigationService NavigationService { get; }
    }

    public interface IRegionNavigationService
    {
        IRegionNavigationJournal Journal { get; }

        event EventHandler<RegionNavigationEventArgs> Navigated;

        void RequestNavigate(string target);

        void RequestNavigate(string target, NavigationParameters navigationParameters);
    }

    public interface IRegionNavigationJournal
    {
        void GoBack();
    }

    public class RegionManager : IRegionManager
    {
        /// <summary>
        /// Names the region whose content this ContentControl hosts. The region is added to the
        /// region manager of the element (see RegionManagerProperty) once the host is loaded.
        /// </summary>
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        /// <summary>
        /// The region manager of an element and, by inheritance, of everything inside it.
        /// </summary>
        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

        public static IRegionManager GetRegionManager(DependencyObject element) => (IRegionManager)element.GetValue(RegionManagerProperty);

        public static void SetRegionManager(DependencyObject element, IRegionManager value) => element.SetValue(RegionManagerProperty, value);

        private readonly IContainerProvider _container;
        private readonly Dictionary<string, Type> _views = new();

        public RegionManager(IContainerProvider container)
        {
            _container = container;
            Regions = new RegionCollection();
        }

        public IRegionCollection Regions { get; }

        /// <summary>
        /// Registers a view type under its type name, the name navigation finds it by.
        /// </summary>
        public void RegisterForNavigation<TView>()
        {
            _views[typeof(TView).Name] = typeof(TView);
        }

        /// <summary>
        /// Creates the view registered under the name, or returns null for an unknown name.
        /// </summary>
        internal object? CreateView(string name)
        {
            return _views.TryGetValue(name, out var type) ? _container.Resolve(type) : null;
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl host || e.NewValue is not string name)
            {
                return;
            }
            if (host.IsLoaded)
            {
                CreateRegion(host, name);
                return;
            }

            void OnLoaded(object sender, RoutedEventArgs args)
            {
                host.Loaded -= OnLoaded;
                CreateRegion(host, name);
            }
            host.Loaded += OnLoaded;
        }

        private static void CreateRegion(ContentControl host, string name)
        {
            if (GetRegionManager(host) is RegionManager manager && !manager.Regions.ContainsRegionWithName(name))
            {
                manager.Regions.Add(new ContentControlRegion(name, host, manager));
            }
        }
    }

    internal class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, IRegion> _regions = new();

        public IRegion this[string regionName] => _regions.TryGetValue(regionName, out var region)
            ? region
            : throw new KeyNotFoundException($"The region '{regionName}' does not exist.");

        public bool ContainsRegionWithName(string regionName) => _regions.ContainsKey(regionName);

        public void Add(IRegion region)
        {
            _regions.Add(region.Name, region);
        }
    }

    /// <summary>
    /// A region that shows one view at a time as the Content of its host.
    /// </summary>
    internal class ContentControlRegion : IRegion
    {
        public ContentControlRegion(string name, ContentControl host, RegionManager manager)
        {
            Name = name;
            NavigationService = new RegionNavigationService(host, manager);
        }

        public string Name { get; }

        public IRegionNavigationService NavigationService { get; }
    }

    internal class RegionNavigationService : IRegionNavigationService
    {
        private readonly ContentControl _host;
        private readonly RegionManager _manager;
        private readonly Dictionary<string, object> _views = new();
        private readonly RegionNavigationJournal _journal;

        public RegionNavigationService(ContentControl host, RegionManager manager)
        {
            _host = host;
            _manager = manager;
            _journal = new RegionNavigationJournal(this);
        }

        public IRegionNavigationJournal Journal => _journal;

        public event EventHandler<RegionNavigationEventArgs>? Navigated;

        public void RequestNavigate(string target)
        {
            RequestNavigate(target, new NavigationParameters());
        }

        public void RequestNavigate(string target, NavigationParameters navigationParameters)
        {
            Navigate(target, navigationParameters, record: true);
        }

        /// <summary>
        /// Shows the view named target: the one already in the region if its view model accepts the
        /// context, else a new one. The view models hear OnNavigatedFrom and OnNavigatedTo, the
        /// journal records the entry, and Navigated is raised. As in Prism, a name with no
        /// registered view fails the navigation quietly: nothing changes and nothing is raised.
        /// </summary>
        internal void Navigate(string target, NavigationParameters parameters, bool record)
        {
            var context = new NavigationContext(new Uri(target, UriKind.RelativeOrAbsolute), parameters);

            if (!_views.TryGetValue(target, out var view) ||
                (AsNavigationAware(view) is INavigationAware existing && !existing.IsNavigationTarget(context)))
            {
                view = _manager.CreateView(target);
                if (view is null)
                {
                    return;
                }
                _views[target] = view;
            }

            // As in Prism, the active view hears OnNavigatedFrom even when it is the target again.
            if (_host.Content is { } previous)
            {
                AsNavigationAware(previous)?.OnNavigatedFrom(context);
            }

            _host.Content = view;
            AsNavigationAware(view)?.OnNavigatedTo(context);

            if (record)
            {
                _journal.Record(new JournalEntry(target, parameters));
            }
            Navigated?.Invoke(this, new RegionNavigationEventArgs(context));
        }

        private static INavigationAware? AsNavigationAware(object view)
        {
            if (view is FrameworkElement { DataContext: INavigationAware vm })
            {
                return vm;
            }
            return view as INavigationAware;
        }
    }

    internal record JournalEntry(string Target, NavigationParameters Parameters);

    internal class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly RegionNavigationService _service;
        private readonly Stack<JournalEntry> _back = new();
        private JournalEntry? _current;

        public RegionNavigationJournal(RegionNavigationService service)
        {
            _service = service;
        }

        internal void Record(JournalEntry entry)
        {
            if (_current is not null)
            {
                _back.Push(_current);
            }
            _current = entry;
        }

        /// <summary>
        /// Navigates to the previous entry; does nothing when there is none.
        /// </summary>
        public void GoBack()
        {
            if (_back.Count == 0)
            {
                return;
            }
            var entry = _back.Pop();
            _current = entry;
            _service.Navigate(entry.Target, entry.Parameters, record: false);
        }
    }
}
