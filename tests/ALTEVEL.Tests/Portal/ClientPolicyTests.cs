/*
 * Tests ClientPolicyController and the portal client's tokens against a fake PortalServer. The
 * handler routes requests by path and checks headers, query and body, so a reply proves what the
 * client sent. Signing in gives the access token that the policy request must carry. An update
 * saves the policy, announces it through OnUpdate and ObservablePolicyStatus, and writes the
 * forced options into UserSetting. Reset undoes the policy. Unauthorized replies reach the caller,
 * and RefreshTokenAsync reports whether a new token came.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Entity.Response;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.Updater;
using ALTEVEL.Win.Updater;

namespace ALTEVEL.Tests.Portal
{
    public class ClientPolicyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so every test gets
        /// its own portal and data folder.
        /// </summary>
        private readonly PortalServer portal = new();
        private readonly TempDataPath dataPath = new();
        private readonly AocUserHttpClient client;

        public ClientPolicyTests()
        {
            client = new AocUserHttpClient(portal.Setting(dataPath));
        }

        public void Dispose()
        {
            portal.Dispose();
            dataPath.Dispose();
        }

        /// <summary>
        /// Builds a saved-key object for the given sequence, with its folder at KeyDir/seq; the
        /// policy request identifies the key by this sequence.
        /// </summary>
        internal static IRasKey MakeKey(IDataPath dataPath, string seq) => RasKey.FromRasKeyCore(
            new RasKeyCore(new RasSequence(seq), "desc", Guid.NewGuid().ToString(), "owner", "path", "user", "pass", Array.Empty<NocListUri>()),
            new SystemNocInfo("127.0.0.1", 443, -1), "secret",
            new Dictionary<string, string> { ["con_hash"] = "hash", ["cert_key"] = Convert.ToBase64String(new byte[] { 1, 2, 3 }) },
            new DirectoryInfo(Path.Combine(dataPath.KeyDir.FullName, seq)));

        /// <summary>
        /// Uppercase hex of the SHA-256 of the UTF-8 text; the policy carries the hash of owner, so
        /// VerifyPassword("owner") must hash and compare in the same form.
        /// </summary>
        private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        [Fact]
        public async Task UpdateSavesAndAnnouncesThePolicyAndTheOwnerPasswordResetsIt()
        {
            // The policy is answered only for bearer a1 and ras_seq=123, so a success proves the
            // client sent the token it signed in with and the key's sequence.
            portal.Handler = (request, body) => request.Url!.AbsolutePath switch
            {
                "/api/token" => (200, "{\"access_token\":\"a1\",\"refresh_token\":\"r1\"}"),
                "/api/policy" when request.Headers["Authorization"] == "Bearer a1" && request.QueryString["ras_seq"] == "123" =>
                    (200, $"{{\"use_force_vpn\":true,\"use_block_local\":true,\"use_advanced_option\":true,\"use_http_proxy\":true,\"http_proxy\":{{\"host\":\"proxy\"}},\"owner_password_hash\":\"{Sha256("owner")}\",\"excluded_global_ips\":[\"203.0.113.5\"],\"global_ip\":\"203.0.113.5\"}}"),
                _ => (404, ""),
            };
            // Signing in exchanges the code for the tokens a1 and r1 at /api/token.
            await client.SignInAsync("code");
            var controller = new ClientPolicyController(client, dataPath, new UserSetting(dataPath));
            var status = new ObservablePolicyStatus(controller);
            var announced = new List<PolicyResponse>();
            controller.OnUpdate += announced.Add;

            // One update both announces the policy and pushes it into the status observables
            // checked below.
            await controller.UpdateAsync(MakeKey(dataPath, "123"));

            Assert.True(Assert.Single(announced).UseForceVpn);
            Assert.True(status.UseForceVpn.Value);
            // The policy's global_ip is listed in excluded_global_ips, which sets this flag.
            Assert.True(status.IsExcludedGlobalIpFromForcedVpn.Value);
            Assert.Equal("proxy", controller.Policy.PolicyResponse.HttpProxy!.Host);
            // The policy's proxy gives only a host, so the port is null in the response.
            Assert.Null(controller.Policy.PolicyResponse.HttpProxy.Port);
            // The forced options are the settings a new start reads; the port the policy leaves
            // stays the user's.
            var setting = new UserSetting(dataPath);
            Assert.True(setting.UseBlockLocal.Value);
            Assert.True(setting.UseUserSetting.Value);
            Assert.True(setting.UseProxy.Value);
            Assert.Equal("proxy", setting.ProxySettings.Value.Host);
            Assert.Equal(8080, setting.ProxySettings.Value.Port);
            // The saved policy is the one a new start finds.
            Assert.True(new ClientPolicyController(client, dataPath, new UserSetting(dataPath)).Policy.PolicyResponse.UseForceVpn);

            // Without a matching hash, and for null, verification fails; only owner matches.
            Assert.False(controller.VerifyPassword("wrong"));
            Assert.False(controller.VerifyPassword(null));
            Assert.True(controller.VerifyPassword("owner"));

            // Reset announces a policy with force VPN off, drops the owner password, and saves the
            // cleared policy, which a new controller then finds.
            await controller.Reset();
            Assert.False(announced[^1].UseForceVpn);
            Assert.False(status.UseForceVpn.Value);
            Assert.False(controller.VerifyPassword("owner"));
            Assert.False(new ClientPolicyController(client, dataPath, new UserSetting(dataPath)).Policy.PolicyResponse.UseForceVpn);
        }

        [Fact]
        public async Task UnauthorizedReachesTheCallerAndRefreshTellsWhetherANewTokenCame()
        {
            // The handler closes over this variable, so changing it later changes how the portal
            // treats the refresh token.
            var refreshAccepted = true;
            portal.Handler = (request, body) => request.Url!.AbsolutePath switch
            {
                "/api/token" when body.Contains("\"authorization_code\"") => (200, "{\"access_token\":\"a1\",\"refresh_token\":\"r1\"}"),
                "/api/token" when refreshAccepted && body.Contains("\"r1\"") => (200, "{\"access_token\":\"a2\"}"),
                "/api/token" => (400, ""),
                "/api/policy" => (401, ""),
                _ => (404, ""),
            };
            var controller = new ClientPolicyController(client, dataPath, new UserSetting(dataPath));
            var key = MakeKey(dataPath, "123");

            // Not signed in: no token to send.
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => controller.UpdateAsync(key).AsTask());
            Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
            // With no sign-in there is no refresh token, and the portal's 400 makes the refresh
            // report false.
            Assert.False(await client.RefreshTokenAsync());

            await client.SignInAsync("code");
            // After signing in, the policy path still returns 401, and the exception reaches the
            // caller.
            e = await Assert.ThrowsAsync<HttpRequestException>(() => controller.UpdateAsync(key).AsTask());
            Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);

            Assert.True(await client.RefreshTokenAsync());
            Assert.Equal("a2", client.AccessToken);
            // The portal kept the refresh token, so the client keeps it too.
            Assert.Equal("r1", client.RefreshToken);

            refreshAccepted = false;
            // A refused refresh returns false and keeps the access token the client already has.
            Assert.False(await client.RefreshTokenAsync());
            Assert.Equal("a2", client.AccessToken);
        }
    }
}
