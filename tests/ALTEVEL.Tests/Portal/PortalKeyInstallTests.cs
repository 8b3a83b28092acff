/*
 * Walks RasKeySettingService.InstallRasykeFromAocAsync through its ApplicationStatus values
 * against a loopback portal. The cases are: not signed in (401, AuthError), nothing offered
 * (NotApplied), a key offered but not installed, an install refused at the NOC (a system error and
 * one notice), the key present (Applied), and a portal answering 500 (ServerError). With true the
 * call only records status and installs nothing; with false it attempts the install.
 */
using System.Net;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.Updater;

namespace ALTEVEL.Tests.Portal
{
    public class PortalKeyInstallTests
    {
        [Fact]
        public async Task TheUsersPortalKeysAreCheckedAndInstalledWithTheirStatus()
        {
            using var data = new TempDataPath();
            using var portal = new PortalServer();
            var client = new AocUserHttpClient(portal.Setting(data));
            var notify = new NotifyService();
            var notices = new List<string>();
            // Records each notice and completes any waiting Tcs with true, so a caller awaiting
            // the user's answer carries on.
            notify.Model.Subscribe(x =>
            {
                notices.Add(x.Message);
                x.Tcs?.SetResult(true);
            });
            var keys = new RasKeySetting(data);
            var setting = new UserSetting(data);
            var service = new RasKeySettingService(keys, data, notify,
                new VpnConnection(keys, setting, new HistoryService(data), notify, data), new LocalProcServer(), client);
            // The key file the portal hands out names a system NOC nobody answers on.
            var keyFile = KeyFiles.WriteKeyZip(Path.Combine(data.Root.FullName, "portal.nvraskey"),
                "ras_seq=2001\nras_desc=Portal\nras_type=ras\nras_uuid=3F2B8C1E-0D4A-4E7B-9C2D-5A6B7C8D9E0F\nnoc-ver=2\nnoc-name=noc1\n"
                + "client_noc_ver=/ver,user,pass\nsystem-noc=127.0.0.1:1,1\nswitch-term=3,120\nswitch-noc=localhost:8443/list\n");
            // The handler lambda captures offered, so reassigning it later changes the
            // /api/raskeys reply without replacing the handler.
            var offered = "[]";
            portal.Handler = (request, _) => request.Url!.AbsolutePath switch
            {
                "/api/token" => (200, "{\"access_token\":\"a1\"}"),
                "/api/raskeys" => (200, offered),
                _ => (404, ""),
            };

            // Before SignInAsync the client holds no access token. The call fails with a 401
            // HttpRequestException even though this handler never returns 401, and the status
            // becomes AuthError.
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => service.InstallRasykeFromAocAsync(true));
            Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
            Assert.Equal(RaskeyApplicationStatus.AuthError, service.ApplicationStatus.Value);

            await client.SignInAsync("code");
            await service.InstallRasykeFromAocAsync(true);
            Assert.Equal(RaskeyApplicationStatus.NotApplied, service.ApplicationStatus.Value);

            // Offers ras_seq 2001 with the zip's bytes in base64 and its secret.
            offered = $"[{{\"ras_seq\":\"2001\",\"key\":\"{Convert.ToBase64String(File.ReadAllBytes(keyFile.FullName))}\",\"secret\":\"s3cret\"}}]";
            await service.InstallRasykeFromAocAsync(true);
            Assert.Equal(RaskeyApplicationStatus.Applied | RaskeyApplicationStatus.NotInstalled, service.ApplicationStatus.Value);
            Assert.False(service.IsInstalledRaskeyFromAocExists());

            // The install goes through the key's init at its NOC, which refuses here.
            await service.InstallRasykeFromAocAsync(false);
            // A failed install adds no key and raises exactly one notice.
            Assert.True(service.ApplicationStatus.Value.IsSystemError());
            Assert.Single(notices);
            Assert.Empty(keys.RasKeys);

            // Adding a key with the same sequence 2001 by hand makes the check see it as
            // installed, leaving Applied alone.
            keys.Add(ClientPolicyTests.MakeKey(data, "2001"), keyFile);
            await service.InstallRasykeFromAocAsync(true);
            Assert.Equal(RaskeyApplicationStatus.Applied, service.ApplicationStatus.Value);
            Assert.True(service.IsInstalledRaskeyFromAocExists());

            // Every path now answers 500, /api/token included.
            portal.Handler = (_, _) => (500, "");
            await service.InstallRasykeFromAocAsync(true);
            Assert.Equal(RaskeyApplicationStatus.ServerError, service.ApplicationStatus.Value);
        }
    }
}
