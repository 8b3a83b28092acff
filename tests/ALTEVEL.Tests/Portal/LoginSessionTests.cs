/*
 * Tests LoginSession against a loopback PortalServer in five steps: a browser sign-in that fails,
 * a browser sign-in through a code exchange, the latest login stored in session.dat, a later start
 * that signs in from the stored refresh token without the browser, and Clear forgetting it. Each
 * step shares the same data folder, so it depends on what the step before saved. Every refresh at
 * the portal issues a new token and rejects the old one, so the later steps pass only if the
 * session stores the newest token.
 */
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.Core;
using ALTEVEL.Tests.Updater;

namespace ALTEVEL.Tests.Portal
{
    public class LoginSessionTests
    {
        [Fact]
        public async Task SignInKeepsTheLatestLoginSoThatANewStartSignsInWithoutTheBrowser()
        {
            using var data = new TempDataPath();
            using var portal = new PortalServer();
            var setting = portal.Setting(data);
            var platform = new TestPlatform();
            // The portal rotates its refresh tokens: only the last one issued is taken.
            var valid = "none";
            var issued = 0;
            // /api/token accepts code c1 or the current valid token, and each success issues
            // refresh-token1, refresh-token2 and so on, storing it in valid. Any older token then
            // gets a 400. /api/user answers only the bearer a1.
            portal.Handler = (request, body) => request.Url!.AbsolutePath switch
            {
                "/api/token" when body.Contains("\"c1\"") || body.Contains($"\"{valid}\"") => (200, $"{{\"access_token\":\"a1\",\"refresh_token\":\"{valid = "refresh-token" + ++issued}\"}}"),
                "/api/user" when request.Headers["Authorization"] == "Bearer a1" => (200, "{\"name\":\"Taro\",\"email\":\"taro@example.com\"}"),
                _ => (400, ""),
            };
            var session = new LoginSession(platform, new AocUserHttpClient(setting), data);
            string? name = null;
            session.UserName.Subscribe(x => name = x);

            // The browser closed without reaching the end address.
            await session.LoginAsync(LoginType.AzureAd);
            // No code was obtained, so HasBrowserError is set and the session stays signed out.
            Assert.True(session.HasBrowserError);
            Assert.False(session.IsLogin.Value);

            // The browser only completes for start URLs on this portal, returning the end address
            // with code c1. That code is what /api/token exchanges for refresh-token1.
            platform.Browser = (start, end) => start.StartsWith(portal.BaseAddress) ? end + "?code=c1&state=x" : null;
            await session.LoginAsync(LoginType.AzureAd);
            Assert.False(session.HasBrowserError);
            Assert.True(session.IsLogin.Value);
            Assert.Equal("Taro", name);
            // The refresh token is kept encrypted.
            Assert.DoesNotContain("refresh-token", File.ReadAllText(Path.Combine(data.UserDataDir.FullName, "session.dat")));

            // Any browser use from here on throws, so every later login must come from the stored
            // token.
            platform.Browser = (_, _) => throw new InvalidOperationException("no browser on a new start");
            // A new start where a portal call rotates the token before the user signs in: the
            // rotated token is the one the start after uses.
            var client = new AocUserHttpClient(setting);
            var early = new LoginSession(platform, client, data);
            // The refresh succeeds, so it sent the stored refresh-token1 and received
            // refresh-token2, which makes refresh-token1 invalid. A session created before the
            // refresh is still not signed in.
            Assert.True(await client.RefreshTokenAsync());
            Assert.False(early.IsLogin.Value);

            var next = new LoginSession(platform, new AocUserHttpClient(setting), data);
            Assert.Equal(LoginType.AzureAd, next.LatestLoginType);
            // This succeeds only if refresh-token2, saved by the other client, is what this
            // session reads.
            await next.LoginLatestAsync();
            Assert.True(next.IsLogin.Value);

            // Clear(true) also drops the stored login, so a fresh session reads LatestLoginType as
            // NONE.
            next.Clear(true);
            Assert.False(next.IsLogin.Value);
            Assert.Equal(LoginType.NONE, new LoginSession(platform, new AocUserHttpClient(setting), data).LatestLoginType);
        }
    }
}
