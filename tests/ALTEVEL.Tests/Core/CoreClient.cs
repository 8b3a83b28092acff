using System.Net;
using System.Net.Sockets;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.Updater;

namespace ALTEVEL.Tests.Core
{
    /// <summary>
    /// The client's core services joined as the app's container joins them, on a temp data folder.
    /// </summary>
    internal sealed class CoreClient : IDisposable
    {
        /// <summary>
        /// Key-file text with one format placeholder, {0}, which Config fills with the system NOC
        /// list; because it goes through string.Format, any literal brace added here would have to
        /// be doubled.
        /// </summary>
        public const string KeyConfig = "ras_seq=2002\nras_desc=Osaka office\nras_owner_id=owner7\nras_type=ras\n"
            + "ras_uuid=0A1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D\nnoc-ver=2\nnoc-name=noc1\n"
            + "client_noc_ver=/ver,user,pass\nsystem-noc={0}\nswitch-term=3,120\n"
            + "switch-noc=localhost:8443/list\n";

        /// <summary>
        /// These property initializers run before the constructor body, so Data, Notify, Notices
        /// and Proc already exist when the constructor hands them to the services.
        /// </summary>
        public TempDataPath Data { get; } = new();
        public NotifyService Notify { get; } = new();
        public List<NotifyModel> Notices { get; } = new();
        public LocalProcServer Proc { get; } = new();
        public UserSetting Setting { get; }
        public RasKeySetting Keys { get; }
        public HistoryService History { get; }
        public VpnConnection Vpn { get; }
        public PasswordSettingService Password { get; }
        public RasKeySettingService KeyService { get; }
        public AocUserHttpClient Portal { get; }
        public ObservablePolicyStatus Policy { get; }
        public DnsFilterSettingService DnsFilter { get; }

        public CoreClient()
        {
            // Subscribing before any service is built means that every notice, including one
            // raised during construction, lands in Notices, where tests check it with Assert.Empty
            // or Assert.Single.
            Notify.Model.Subscribe(Notices.Add);
            Setting = new UserSetting(Data);
            Keys = new RasKeySetting(Data);
            History = new HistoryService(Data);
            // VpnConnection receives the same Keys, Setting, History, Notify and Data instances as
            // the other services, so key and setting changes made through any service are visible
            // to it.
            Vpn = new VpnConnection(Keys, Setting, History, Notify, Data);
            Password = new PasswordSettingService(Setting, Notify);
            // The portal is never reached in these tests.
            Portal = new AocUserHttpClient(new AocSetting { BaseAddress = "https://localhost/" });
            // The policy controller shares Portal, Data and Setting, so a saved policy and the
            // forced options land in the same folder and setting that the other services read.
            Policy = new ObservablePolicyStatus(new ClientPolicyController(Portal, Data, Setting));
            DnsFilter = new DnsFilterSettingService(Data, new TestPlatform(), Notify);
            // Built last because it needs Vpn, Proc and Portal, which are all created above.
            KeyService = new RasKeySettingService(Keys, Data, Notify, Vpn, Proc, Portal);
        }

        /// <summary>
        /// With the default argument, the result holds the line system-noc=localhost:10443,8443;
        /// HangUpPorts.SystemNoc has the same form and can be passed in instead.
        /// </summary>
        public static string Config(string systemNoc = "localhost:10443,8443") => string.Format(KeyConfig, systemNoc);

        /// <summary>
        /// Installs the key of KeyConfig as an init reply from its NOC installs it.
        /// </summary>
        public void InstallKey(string secret = "12345", string systemNoc = "localhost:10443,8443")
        {
            // The key zip is written inside the temporary data root, so it is removed along with
            // the rest of the test's files.
            var file = KeyFiles.WriteKeyZip(Path.Combine(Data.Root.FullName, "osaka.nvraskey"), Config(systemNoc));
            // The assert sits inside the helper, so a refused key fails whichever test called
            // InstallKey.
            Assert.True(KeyService.LoadRasKeyFile(file));
            // EscapeDataString percent-encodes the '+', '/' and '=' that base64 may produce;
            // KeyTests expects the installed key's Pkcs12 to come back as these same four bytes.
            var certKey = Uri.EscapeDataString(Convert.ToBase64String(new byte[] { 1, 2, 3, 250 }));
            KeyService.InstallInitReply(Reply($"con_hash=hash1\ncert_key={certKey}"), secret, true);
        }

        /// <summary>
        /// Each call returns a new screen service, but every one of them is built on the shared
        /// instances, so two calls see the same keys and settings.
        /// </summary>
        public MainService Main() => new(Vpn, Keys, Setting, Password, Proc, DnsFilter, Policy);
        public HomeService Home() => new(Vpn, Keys, Setting, Password, KeyService, DnsFilter, Policy);

        /// <summary>
        /// Parses kconfig text of name=value lines into the response object that the key service
        /// takes as a NOC's init reply.
        /// </summary>
        public static NocResponse Reply(string kconfig)
        {
            return new(RasConfig.ParseKConfigText(kconfig));
        }

        public void Dispose()
        {
            // The proc server is disposed before the data folder it was set up alongside.
            Proc.Dispose();
            Data.Dispose();
        }
    }

    /// <summary>
    /// Fixed platform values; only Browser can be changed by a test.
    /// </summary>
    internal sealed class TestPlatform : IPlatformInfo
    {
        public string ClientVersion => "1.0.0";
        public string PlatformName => "Test";
        public string OsName => "Test";
        public string OsVersion => "1";
        /// <summary>
        /// Stands for the embedded browser: the end address it reaches, given the start and end.
        /// </summary>
        public Func<string, string, string?> Browser { get; set; } = (_, _) => null;
        /// <summary>
        /// Wraps the delegate's result in a completed task; the default delegate returns null, so
        /// unless a test sets Browser, no end address is ever reached.
        /// </summary>
        public Task<string?> OpenUrlByEmbeddedBrowserAsync(string startUrl, string endUrl) => Task.FromResult(Browser(startUrl, endUrl));
        public string? GetBrowserWarning() => null;
    }

    /// <summary>
    /// Two loopback ports standing for a NOC's primary and secondary port: they accept and hang
    /// up, so no TLS reply comes. Order lists the ports (0, 1) in the order they were reached.
    /// </summary>
    internal sealed class HangUpPorts : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, so tests running in parallel never
        /// collide on a fixed port.
        /// </summary>
        private readonly TcpListener[] listeners = [new(IPAddress.Loopback, 0), new(IPAddress.Loopback, 0)];

        public List<int> Order { get; } = new();
        public string SystemNoc { get; }

        public HangUpPorts()
        {
            for (var i = 0; i < listeners.Length; i++)
            {
                var (listener, index) = (listeners[i], i);
                listener.Start();
                // One accept loop per listener runs in the background; the index is copied
                // beforehand so each loop records its own port's position.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        // The using declaration disposes the socket at the end of each iteration,
                        // which closes the connection without sending any bytes.
                        using var socket = await listener.AcceptSocketAsync();
                        // Both loops append to the shared list at the same time, so adds take a
                        // lock on Order; code that reads it while the loops run should take the
                        // same lock.
                        lock (Order) Order.Add(index);
                    }
                });
            }
            // Built only after both listeners have started, since LocalEndpoint carries the
            // assigned port only from then on; the first port becomes the primary, the second the
            // secondary.
            SystemNoc = $"localhost:{Port(0)},{Port(1)}";
        }

        private int Port(int i) => ((IPEndPoint)listeners[i].LocalEndpoint).Port;

        public void Dispose()
        {
            foreach (var listener in listeners) listener.Stop();
        }
    }
}
