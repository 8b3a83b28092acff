using System.IO.Pipes;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Tests.Part002;
using ALTEVEL.Tests.Portal;

namespace ALTEVEL.Tests.Core
{
    [CollectionDefinition("CorePipes", DisableParallelization = true)]
    public class CorePipesCollection
    {
    }

    public class KeyTests
    {
        [Fact]
        public void NvRasKeyLoadsIntoPreInitKeyAndAWrongFileIsRefused()
        {
            using var client = new CoreClient();
            var file = KeyFiles.WriteKeyZip(Path.Combine(client.Data.Root.FullName, "a.nvraskey"), CoreClient.Config());

            Assert.True(client.KeyService.LoadRasKeyFile(file));
            var core = client.KeyService.PreInitKey.Value!;
            Assert.Equal(("2002", "Osaka office", "owner7"), (core.RasSequence.ToString(), core.RasDesc, core.RasOwnerId));
            Assert.Empty(client.Notices);

            var wrong = Path.Combine(client.Data.Root.FullName, "b.nvraskey");
            File.WriteAllText(wrong, "no zip");
            Assert.False(client.KeyService.LoadRasKeyFile(new FileInfo(wrong)));
            Assert.Null(client.KeyService.PreInitKey.Value);
            Assert.Single(client.Notices);
        }

        [Fact]
        public async Task InitRequestTriesBothNocPortsAndTellsTheFailure()
        {
            using var nocs = new HangUpPorts();
            using var client = new CoreClient();
            var file = KeyFiles.WriteKeyZip(Path.Combine(client.Data.Root.FullName, "a.nvraskey"), CoreClient.Config(nocs.SystemNoc));
            Assert.True(client.KeyService.LoadRasKeyFile(file));

            await client.KeyService.InitRasKeyAsync("12345");

            Assert.Equal([0, 1], nocs.Order.Distinct());
            Assert.False(client.KeyService.IsInitKeySuccess.Value);
            Assert.Single(client.Notices);
            Assert.Empty(client.Keys.RasKeys);
        }

        [Fact]
        public void KeyInstalledFromAnInitReplyIsLoadedByANewRasKeySetting()
        {
            using var client = new CoreClient();
            client.InstallKey("98765");

            Assert.True(client.KeyService.IsInitKeySuccess.Value);
            Assert.Equal(new RasKeyViewInfo(2002, "Osaka office"), Assert.Single(client.KeyService.RasKeyViewInfoList));
            var loaded = Assert.Single(new RasKeySetting(client.Data).RasKeys);
            Assert.Equal(("2002", "Osaka office"), (loaded.RasSeq.ToString(), loaded.RasDesc));
            Assert.Equal(("hash1", "98765"), (loaded.Noc.ConHash, loaded.SecretParams.RasSecret));
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, loaded.Pkcs12);
            // The secondary port answered the init request.
            Assert.Equal(8443, loaded.SystemNoc.SuccessPort);
            Assert.NotNull(loaded.Keypair);
        }

        [Fact]
        public async Task APortalKeyThatIsNoKeyFileIsNotReportedInstalledAfterAnInstalledOne()
        {
            using var client = new CoreClient();
            using var portal = new PortalServer();
            portal.Handler = (request, _) => request.Url!.AbsolutePath == "/api/token"
                ? (200, "{\"access_token\":\"a1\"}")
                : (200, $"[{{\"ras_seq\":\"2003\",\"key\":\"{Convert.ToBase64String("no zip"u8.ToArray())}\",\"secret\":\"s\"}}]");
            var aoc = new AocUserHttpClient(portal.Setting(client.Data));
            await aoc.SignInAsync("code");
            var service = new RasKeySettingService(client.Keys, client.Data, client.Notify, client.Vpn, client.Proc, aoc);
            var file = KeyFiles.WriteKeyZip(Path.Combine(client.Data.Root.FullName, "a.nvraskey"), CoreClient.Config());
            Assert.True(service.LoadRasKeyFile(file));
            service.InstallInitReply(CoreClient.Reply("con_hash=h\ncert_key=AQID"), "12345", false);

            await service.InstallRasykeFromAocAsync(false);

            Assert.True(service.ApplicationStatus.Value.IsSystemError());
        }
    }

    [Collection("CorePipes")]
    public class KeyRemovalTests
    {
        [Fact]
        public async Task RemoveRasKeyAsksTheServiceAndRemovesFolderAndEntry()
        {
            using var client = new CoreClient();
            client.InstallKey();
            var folder = Path.Combine(client.Data.KeyDir.FullName, "2002");
            Assert.True(Directory.Exists(folder));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var requests = new List<ActionRequest>();
            var server = Task.Run(async () =>
            {
                for (var i = 0; i < 2; i++)
                {
                    await using var pipe = new NamedPipeServerStream(ProcessManagerClient.PipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(cts.Token);
                    using var sr = new StreamReader(pipe, leaveOpen: true);
                    requests.Add(ActionFactory.DeserializeAction(await sr.ReadLineAsync(cts.Token) ?? ""));
                    await using var sw = new StreamWriter(pipe, leaveOpen: true);
                    await sw.WriteLineAsync(new ActionResult { ResultCode = 0 }.JsonString);
                    await sw.FlushAsync();
                }
            });

            var home = client.Home();
            await home.RemoveRasKey(2002);
            await server;

            Assert.Equal("2002", Assert.Single(requests.OfType<RemovePrivateCertsRequest>()).RasSeq);
            Assert.Equal(client.Vpn.GetPkcs12Path(2002), Assert.Single(requests.OfType<RemovePkcs12Request>()).Path);
            Assert.False(Directory.Exists(folder));
            Assert.Empty(client.Keys.RasKeys);
            Assert.Empty(home.RasKeys);
        }
    }
}
