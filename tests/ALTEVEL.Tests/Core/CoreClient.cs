using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.DnsFilter;
using ALTEVEL.Tests.Part002;

namespace ALTEVEL.Tests.Core
{
    /// <summary>
    /// The client's core services joined as the app's container joins them, on a temp data folder.
    /// </summary>
    internal sealed class CoreClient : IDisposable
    {
        public const string KeyConfig = "ras_seq=2002\nras_desc=Osaka office\nras_owner_id=owner7\nras_type=ras\n"
            + "ras_uuid=0A1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D\nnoc-ver=2\nnoc-name=noc1\n"
            + "client_noc_ver=/ver,user,pass\nsystem-noc=localhost:10443,8443\nswitch-term=3,120\n"
            + "switch-noc=localhost:8443/list\n";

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
        public AocUserHttpClient Portal { get; } = new(AocSetting.Load());
        public DnsFilterSettingService DnsFilter { get; }
        public ObservablePolicyStatus Policy { get; }

        public CoreClient()
        {
            Notify.Model.Subscribe(Notices.Add);
            Setting = new UserSetting(Data);
            Keys = new RasKeySetting(Data);
            History = new HistoryService(Data);
            Vpn = new VpnConnection(Keys, Setting, History, Notify, Data);
            Password = new PasswordSettingService(Setting, Notify);
            KeyService = new RasKeySettingService(Keys, Data, Notify, Vpn, Proc, Portal);
            DnsFilter = new DnsFilterSettingService(Data, new TestPlatform());
            Policy = new ObservablePolicyStatus(new ClientPolicyController(Portal, Data));
        }

        /// <summary>
        /// Installs the key of KeyConfig as an init reply from its NOC installs it.
        /// </summary>
        public void InstallKey(string secret = "12345")
        {
            var file = KeyFiles.WriteKeyZip(Path.Combine(Data.Root.FullName, "osaka.nvraskey"), KeyConfig);
            Assert.True(KeyService.LoadRasKeyFile(file));
            var certKey = Uri.EscapeDataString(Convert.ToBase64String(new byte[] { 1, 2, 3, 250 }));
            KeyService.InstallInitReply(Reply($"con_hash=hash1\ncert_key={certKey}"), secret, true);
        }

        public static ALTEVEL.Core.Models.Infrastructure.NocResponse Reply(string kconfig)
        {
            return new(RasConfig.ParseKConfigText(kconfig));
        }

        public void Dispose()
        {
            Proc.Dispose();
            Data.Dispose();
        }
    }
}
