using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.DnsFilter;
using ALTEVEL.Tests.Part002;
using ALTEVEL.Tests.Portal;

namespace ALTEVEL.Tests.Core
{
    public class LoginTests
    {
        [Fact]
        public async Task ATokenRefreshedBeforeTheStartSignsInIsKeptForTheNextStart()
        {
            using var data = new TempDataPath();
            using var portal = new PortalServer();
            var setting = portal.Setting(data);
            // The portal rotates its refresh tokens: only the last one issued is taken.
            var valid = "none";
            var issued = 0;
            portal.Handler = (request, body) => request.Url!.AbsolutePath switch
            {
                "/api/token" when body.Contains("\"c1\"") || body.Contains($"\"{valid}\"") => (200, $"{{\"access_token\":\"a\",\"refresh_token\":\"{valid = "r" + ++issued}\"}}"),
                "/api/user" => (200, "{\"name\":\"Taro\",\"email\":\"taro@example.com\"}"),
                _ => (400, ""),
            };
            var platform = new TestPlatform { Browser = (_, end) => end + "?code=c1" };
            await new LoginSession(platform, new AocUserHttpClient(setting), data).LoginAsync(LoginType.AzureAd);
            platform.Browser = (_, _) => null;

            // A new start: a portal call refreshes the token before the user signs in again.
            var client = new AocUserHttpClient(setting);
            var session = new LoginSession(platform, client, data);
            Assert.True(await client.RefreshTokenAsync());
            Assert.False(session.IsLogin.Value);

            var next = new LoginSession(platform, new AocUserHttpClient(setting), data);
            await next.LoginLatestAsync();
            Assert.True(next.IsLogin.Value);
        }
    }
}
