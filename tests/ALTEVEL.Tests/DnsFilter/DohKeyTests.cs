/*
 * Tests the DoH key's path through DnsFilterSettingService. A zipped key file is loaded into
 * PreInitDohKey. An init against a NOC port that refuses connections fails, writes no dnsfilter
 * folder and raises one notice. A file that is not a key is refused and clears the pre-init key.
 */
using System.Net;
using System.Net.Sockets;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Properties;
using ALTEVEL.Tests.Core;
using ALTEVEL.Tests.Updater;

namespace ALTEVEL.Tests.DnsFilter
{
    public class DohKeyTests
    {
        [Fact]
        public async Task AKeyFileIsLoadedForItsSecretAndARefusedInitWritesNothing()
        {
            using var data = new TempDataPath();
            var notify = new NotifyService();
            var notices = new List<NotifyModel>();
            notify.Model.Subscribe(notices.Add);
            var service = new DnsFilterSettingService(data, new TestPlatform(), notify);
            // A NOC port nobody listens on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Starting and stopping a listener yields a port that was free a moment ago, so the
            // init's connection is refused and no reply comes.
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var uuid = Guid.NewGuid().ToString("D");
            var file = KeyFiles.WriteKeyZip(Path.Combine(data.Root.FullName, "acme_7.dohkey"),
                $"tenant_name=acme\ndoh_id=7\ndoh_uuid={uuid}\nowner_seq=42\nsystem_noc_address=127.0.0.1\nsystem_noc_p_port={port}\n");

            Assert.True(service.LoadDohKeyFile(file));
            var key = service.PreInitDohKey.Value!;
            Assert.Equal(("acme", 7, "42", uuid), (key.TenantName, key.DohId, key.OwnerSeq, key.DohUuid));

            // Any secret would do; init fails on the connection, before any reply could be
            // checked.
            await service.InitDohKeyAsync(key, "123456");
            Assert.False(service.IsInitDohKeySuccess.Value);
            Assert.False(Directory.Exists(Path.Combine(data.TempPath, "dnsfilter")));
            // The user is told why the secret dialog stays open.
            Assert.StartsWith(Resources.err_dohkey_init_failed, Assert.Single(notices).Message);

            // The same file is overwritten, so a second load that fails also clears what the first
            // load set.
            File.WriteAllText(file.FullName, "not a key");
            Assert.False(service.LoadDohKeyFile(file));
            Assert.False(service.IsLoadDohKeySuccess.Value);
            Assert.Null(service.PreInitDohKey.Value);
        }
    }
}
