/*
 * Tests the RAS key's path through the key service. A key file is loaded into a pre-init key, a
 * wrong file is refused, an installed key is read back from disk by a fresh RasKeySetting, and
 * removing a key asks the local service to drop its certificates and PKCS#12 before the key's
 * folder and list entry disappear.
 */
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Tests.Updater;
using ALTEVEL.Tests.ServiceClient;

namespace ALTEVEL.Tests.Core
{
    public class KeyTests
    {
        [Fact]
        public void NvRasKeyLoadsIntoPreInitKeyAndAWrongFileIsRefused()
        {
            using var client = new CoreClient();
            var file = KeyFiles.WriteKeyZip(Path.Combine(client.Data.Root.FullName, "a.nvraskey"), CoreClient.Config());

            Assert.True(client.KeyService.LoadRasKeyFile(file));
            var core = client.KeyService.PreInitKey.Value!;
            // The expected values are the ras_seq, ras_desc and ras_owner_id lines of
            // CoreClient.KeyConfig.
            Assert.Equal(("2002", "Osaka office", "owner7"), (core.RasSequence.ToString(), core.RasDesc, core.RasOwnerId));
            // A successful load raises no notice.
            Assert.Empty(client.Notices);

            var wrong = Path.Combine(client.Data.Root.FullName, "b.nvraskey");
            // A file with the right extension but not a zip: the load is refused, an earlier
            // pre-init key is cleared, and exactly one notice is raised.
            File.WriteAllText(wrong, "no zip");
            Assert.False(client.KeyService.LoadRasKeyFile(new FileInfo(wrong)));
            Assert.Null(client.KeyService.PreInitKey.Value);
            Assert.Single(client.Notices);
        }

        [Fact]
        public void KeyInstalledFromAnInitReplyIsLoadedByANewRasKeySetting()
        {
            using var client = new CoreClient();
            client.InstallKey("98765");

            Assert.True(client.KeyService.IsInitKeySuccess.Value);
            Assert.Equal(new RasKeyViewInfo(2002, "Osaka office"), Assert.Single(client.KeyService.RasKeyViewInfoList));
            // A new RasKeySetting over the same data folder reads only what was saved, so this
            // proves the install reached disk and was not only held in memory.
            var loaded = Assert.Single(new RasKeySetting(client.Data).RasKeys);
            Assert.Equal(("2002", "Osaka office"), (loaded.RasSeq.ToString(), loaded.RasDesc));
            Assert.Equal(("hash1", "98765"), (loaded.Noc.ConHash, loaded.SecretParams.RasSecret));
            // These are the bytes that InstallKey base64-encodes and escapes into cert_key, so
            // both encodings must be undone on install.
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, loaded.Pkcs12);
            // The secondary port answered the init request.
            Assert.Equal(8443, loaded.SystemNoc.SuccessPort);
            Assert.NotNull(loaded.Keypair);
        }

        [Fact]
        public async Task RemoveRasKeyAsksTheServiceAndRemovesFolderAndEntry()
        {
            using var client = new CoreClient();
            client.InstallKey();
            // The installed key lives in a folder named by its sequence under KeyDir.
            var folder = Path.Combine(client.Data.KeyDir.FullName, "2002");
            Assert.True(Directory.Exists(folder));

            var requests = new List<ActionRequest>();
            // The fake service is started before RemoveRasKey so its requests have something to
            // answer them; each request is recorded and answered with result code 0.
            var server = ServicePipe.ServeAsync(2, request =>
            {
                requests.Add(request);
                return Task.FromResult(new ActionResult { ResultCode = 0 });
            });

            var home = client.Home();
            await home.RemoveRasKey(2002);
            // Awaiting the server makes sure both requests were handled before the asserts read
            // the list.
            await server;

            Assert.Equal("2002", Assert.Single(requests.OfType<RemovePrivateCertsRequest>()).RasSeq);
            // The PKCS#12 removal is asked for at the same path that VpnConnection reports for
            // this sequence.
            Assert.Equal(client.Vpn.GetPkcs12Path(2002), Assert.Single(requests.OfType<RemovePkcs12Request>()).Path);
            Assert.False(Directory.Exists(folder));
            Assert.Empty(client.Keys.RasKeys);
            Assert.Empty(home.RasKeys);
            // No key left: no sequence is selected, so Connect stays disabled.
            Assert.Null(home.SelectedRasSeq.Value);
        }
    }
}
