using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Infrastructure;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The sign-in session with the management portal.
    /// Sign-in runs in the embedded browser; the latest login type and refresh token are kept
    /// encrypted in the user data folder so that LoginLatestAsync can sign in again.
    /// </summary>
    public class LoginSession
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IPlatformInfo platform;
        private readonly AocUserHttpClient client;
        private readonly string sessionPath;
        private readonly ReactivePropertySlim<bool> isLogin = new(false);
        private readonly ReactivePropertySlim<string> userName = new(string.Empty);
        private readonly ReactivePropertySlim<string> email = new(string.Empty);

        public ReadOnlyReactivePropertySlim<bool> IsLogin { get; }

        public IObservable<string> UserName => userName;

        public IObservable<string> Email => email;

        public LoginType LatestLoginType { get; private set; } = LoginType.NONE;

        /// <summary>
        /// The embedded browser gave no result at the last sign-in (closed, or not available).
        /// </summary>
        public bool HasBrowserError { get; private set; }

        public string? CustomLoginUrl { get; set; }

        public LoginSession(IPlatformInfo platform, AocUserHttpClient client, IDataPath dataPath)
        {
            this.platform = platform;
            this.client = client;
            sessionPath = Path.Combine(dataPath.UserDataDir.FullName, "session.dat");
            IsLogin = isLogin.ToReadOnlyReactivePropertySlim();

            var saved = Load();
            LatestLoginType = saved.LoginType;
            CustomLoginUrl = saved.CustomLoginUrl;
            client.SetRefreshToken(saved.RefreshToken);
            // A refreshed token replaces the kept one, also when a portal call refreshed it before
            // this start signed in: a portal that rotates its refresh tokens refuses the old one.
            client.TokenChanged += () =>
            {
                if (LatestLoginType != LoginType.NONE)
                {
                    Save();
                }
            };
        }

        /// <summary>
        /// Opens the sign-in page in the embedded browser, takes the authorisation code from the end
        /// address, gets the tokens and the user from the portal. Failures leave IsLogin false.
        /// </summary>
        public async Task LoginAsync(LoginType loginType)
        {
            var startUrl = loginType == LoginType.Custom ? CustomLoginUrl : client.AzureAdSignInUrl;
            if (string.IsNullOrEmpty(startUrl))
            {
                logger.Warn($"No sign-in address. type:{loginType}");
                return;
            }

            var endUrl = await platform.OpenUrlByEmbeddedBrowserAsync(startUrl, client.CallbackUrl);
            HasBrowserError = endUrl is null;
            if (endUrl is null)
            {
                logger.Warn("The browser gave no result.");
                return;
            }

            var query = new Uri(endUrl).Query;
            var code = HttpUtility.ParseQueryString(query)["code"];
            if (string.IsNullOrEmpty(code))
            {
                logger.Warn("No authorisation code in the end address. error:" + HttpUtility.ParseQueryString(query)["error"]);
                return;
            }

            try
            {
                await client.SignInAsync(code);
                await CompleteAsync(loginType);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Login failed.");
                Clear(false);
            }
        }

        /// <summary>
        /// Signs in again with the kept refresh token; when that fails, with the latest login type
        /// in the browser.
        /// </summary>
        public async Task LoginLatestAsync()
        {
            if (LatestLoginType == LoginType.NONE)
            {
                return;
            }

            if (await client.RefreshTokenAsync())
            {
                try
                {
                    await CompleteAsync(LatestLoginType);
                    return;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Login with the kept token failed.");
                }
            }

            await LoginAsync(LatestLoginType);
        }

        /// <summary>
        /// Ends the session in this client. With clearLatest the latest login type and the kept
        /// token are forgotten too; without it the type stays for LoginLatestAsync.
        /// </summary>
        public void Clear(bool clearLatest)
        {
            client.ClearTokens();
            isLogin.Value = false;
            userName.Value = string.Empty;
            email.Value = string.Empty;
            if (clearLatest)
            {
                LatestLoginType = LoginType.NONE;
                if (File.Exists(sessionPath))
                {
                    File.Delete(sessionPath);
                }
            }
            else
            {
                Save();
            }
        }

        public async Task LogoutAsync()
        {
            try
            {
                await client.LogoutAsync();
            }
            catch (Exception ex)
            {
                // The local session ends even when the portal can't be told.
                logger.Warn(ex, "Logout request failed.");
            }
            Clear(true);
        }

        private async Task CompleteAsync(LoginType loginType)
        {
            var user = await client.GetUserAsync();
            userName.Value = user.Name;
            email.Value = user.Email;
            LatestLoginType = loginType;
            HasBrowserError = false;
            isLogin.Value = true;
            Save();
            logger.Info($"Login succeeded. type:{loginType}");
        }

        private void Save()
        {
            var text = JsonSerializer.Serialize(new SessionData
            {
                LoginType = LatestLoginType,
                RefreshToken = client.RefreshToken,
                CustomLoginUrl = CustomLoginUrl,
            });
            Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
            File.WriteAllText(sessionPath, RasEnc.EncryptEncode(SessionKey(), text));
        }

        private SessionData Load()
        {
            try
            {
                if (File.Exists(sessionPath))
                {
                    return JsonSerializer.Deserialize<SessionData>(RasEnc.DecryptDecode(SessionKey(), File.ReadAllText(sessionPath))) ?? new SessionData();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Session file could not be read.");
            }
            return new SessionData();
        }

        /// <summary>
        /// The file is bound to this user on this machine.
        /// </summary>
        private static byte[] SessionKey() => RasEnc.GetRegistryEncodeKey(Environment.UserName, Environment.MachineName);

        private class SessionData
        {
            [JsonPropertyName("login_type")]
            public LoginType LoginType { get; set; } = LoginType.NONE;

            [JsonPropertyName("refresh_token")]
            public string? RefreshToken { get; set; }

            [JsonPropertyName("custom_login_url")]
            public string? CustomLoginUrl { get; set; }
        }
    }
}
