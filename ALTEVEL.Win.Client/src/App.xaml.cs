using System.Threading;
using System.Windows;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Win.Client.Models;
using ALTEVEL.Win.Client.Models.Domain;
using ALTEVEL.Win.Client.ViewModels;
using ALTEVEL.Win.Client.Views;
using NLog;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Unity.Lifetime;

namespace ALTEVEL.Win.Client
{
    /// <summary>
    /// The start of the client: one instance per user session, the container with the services and
    /// view models, the tray icon, the main window with its content region, and the command-line
    /// pipe.
    /// </summary>
    public partial class App : Application
    {
        private const string MutexName = "ALTEVEL.Win.Client.SingleInstance";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private Mutex? mutex;

        /// <summary>
        /// The container of the running client. Windows that are not created by it (the history
        /// window) take their view models from here.
        /// </summary>
        internal static IUnityContainer Container { get; private set; } = default!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The command-line word: connect, disconnect or activate.
            var proc = e.Args.FirstOrDefault()?.Trim().ToLowerInvariant();

            mutex = new Mutex(true, MutexName + "_" + Environment.UserName, out var createdNew);
            if (!createdNew)
            {
                // A client already runs: it gets the word (or is brought forward) and this start
                // ends.
                logger.Info($"Another client is running. proc:{proc}");
                LocalProcClient.SendProc(proc ?? "activate");
                mutex.Dispose();
                mutex = null;
                Shutdown();
                return;
            }

            logger.Info($"Client starts. args:{string.Join(" ", e.Args)}");
            Container = CreateContainer();

            // A command whose action fails (LoadingService rethrows it) is logged and told as an
            // error, and the client goes on.
            DispatcherUnhandledException += (_, args) =>
            {
                logger.Error(args.Exception, "Unhandled exception.");
                Container.Resolve<NotifyService>().NotifyError(Core.Properties.Resources.err_unexpected_error + Environment.NewLine + args.Exception.Message);
                args.Handled = true;
            };

            // The pipe server feeds MainService.CLIProc. This start's own word goes the same way, so
            // that the main window finds "connect" there when its content is rendered; MainService
            // is created first so that it hears the word.
            Container.Resolve<LocalProcServer>().Start();
            Container.Resolve<MainService>();
            if (proc is not null)
            {
                LocalProcClient.SendProc(proc);
            }

            ShowMainWindow();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the container disposes its singletons: the tray icon goes away and the
            // pipe server stops.
            Container?.Dispose();
            mutex?.ReleaseMutex();
            mutex?.Dispose();
            LogManager.Shutdown();
            base.OnExit(e);
        }

        private static IUnityContainer CreateContainer()
        {
            var container = new UnityContainer();

            // Platform and settings
            container.RegisterSingleton<IDataPath, DataPath>();
            container.RegisterSingleton<IPlatformInfo, WinPlatformInfo>();
            container.RegisterFactory<AocSetting>(_ => AocSetting.Load(), FactoryLifetime.Singleton);
            container.RegisterSingleton<UserSetting>();
            container.RegisterFactory<IOptionSetting>(c => c.Resolve<UserSetting>(), FactoryLifetime.Singleton);
            container.RegisterSingleton<LogArchiver, WinLogArchiver>();
            container.RegisterSingleton<RasKeySetting>();

            // Domain and infrastructure
            container.RegisterSingleton<AocUserHttpClient>();
            container.RegisterSingleton<ClientPolicyController>();
            container.RegisterSingleton<ObservablePolicyStatus>();
            container.RegisterSingleton<VpnConnection>();
            container.RegisterSingleton<LocalProcServer>();

            // Services of the screens
            container.RegisterSingleton<NotifyService>();
            container.RegisterSingleton<PromptService>();
            container.RegisterSingleton<LoadingService>();
            container.RegisterSingleton<LoginSession>();
            container.RegisterSingleton<MainService>();
            container.RegisterSingleton<HomeService>();
            container.RegisterSingleton<VpnSettingService>();
            container.RegisterSingleton<RasKeySettingService>();
            container.RegisterSingleton<PasswordSettingService>();
            container.RegisterSingleton<DnsFilterSettingService>();
            container.RegisterSingleton<HistoryService>();
            container.RegisterSingleton<DiagService>();
            container.RegisterSingleton<HelpService>();

            // Prism's event aggregator and region manager, and the tray icon
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            var regionManager = new RegionManager(new ViewFactory(container));
            container.RegisterInstance<IRegionManager>(regionManager);
            container.RegisterSingleton<NotifyIconHelper>();

            // View models: the main window's one, the screens' ones (one per view, the views are
            // kept by the region) and the dialogs' ones (a new one for each prompt)
            container.RegisterSingleton<MainWindowViewModel>();
            container.RegisterType<HomeViewModel>();
            container.RegisterType<VpnSettingViewModel>();
            container.RegisterType<ClientPolicySettingViewModel>();
            container.RegisterType<ProxySettingViewModel>();
            container.RegisterType<PasswordSettingViewModel>();
            container.RegisterType<RasKeySettingViewModel>();
            container.RegisterType<DnsFilterSettingViewModel>();
            container.RegisterType<HelpViewModel>();
            container.RegisterType<DiagViewModel>();
            container.RegisterType<HistoryViewModel>();
            container.RegisterType<PasswordDialogViewModel>();
            container.RegisterType<OwnerPasswordDialogViewModel>();
            container.RegisterType<CustomLoginDialogViewModel>();
            container.RegisterType<RasKeySecretDialogViewModel>();
            container.RegisterType<DohKeySecretDialogViewModel>();

            // Views of the region "ContentRegion", by name
            regionManager.RegisterForNavigation<HomeView>();
            regionManager.RegisterForNavigation<VpnSettingView>();
            regionManager.RegisterForNavigation<ClientPolicySettingView>();
            regionManager.RegisterForNavigation<ProxySettingView>();
            regionManager.RegisterForNavigation<PasswordSettingView>();
            regionManager.RegisterForNavigation<RasKeySettingView>();
            regionManager.RegisterForNavigation<DnsFilterSettingView>();
            regionManager.RegisterForNavigation<HelpView>();
            regionManager.RegisterForNavigation<DiagView>();

            return container;
        }

        /// <summary>
        /// Shows the main window with its view model, puts the region manager on it (its content
        /// host becomes "ContentRegion" once loaded), and hands the window's events and the view
        /// model's visibility between the two.
        /// </summary>
        private void ShowMainWindow()
        {
            var window = Container.Resolve<MainWindow>();
            RegionManager.SetRegionManager(window, Container.Resolve<IRegionManager>());
            var vm = Container.Resolve<MainWindowViewModel>();
            window.DataContext = vm;

            window.ContentRendered += (s, e) => vm.ContentRenderedCommand.Execute();
            window.Closing += (s, e) => vm.ClosingCommand.Execute(e);
            // Activation sends "activated" through the same pipe as this start's own word, and the
            // window is activated before its content is rendered: it is handed on only after the
            // first ContentRendered, so that "connect" is still the last word when it is read.
            EventHandler? handActivation = null;
            handActivation = (s, e) =>
            {
                window.ContentRendered -= handActivation;
                window.Activated += (s2, e2) => vm.ActivatedCommand.Execute();
            };
            window.ContentRendered += handActivation;

            MainWindow = window;
            window.Show();

            // Minimizing hands over to MainWindow.MetroWindow_StateChanged, which hides the window
            // unless it stays on the taskbar.
            vm.IsVisible.ObserveOnUIDispatcher().Subscribe(x =>
            {
                if (x.Value)
                {
                    window.Show();
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                }
                else
                {
                    window.WindowState = WindowState.Minimized;
                }
            });
        }

        /// <summary>
        /// Creates the views of the region through the container and gives each its view model by
        /// name: Views.XView gets ViewModels.XViewModel.
        /// </summary>
        private sealed class ViewFactory : IContainerProvider
        {
            private readonly IUnityContainer container;

            public ViewFactory(IUnityContainer container)
            {
                this.container = container;
            }

            public object Resolve(Type type)
            {
                var view = container.Resolve(type);
                var vmType = Type.GetType($"{typeof(HomeViewModel).Namespace}.{type.Name}Model");
                if (view is FrameworkElement element && vmType is not null)
                {
                    element.DataContext = container.Resolve(vmType);
                }
                return view;
            }
        }
    }
}
